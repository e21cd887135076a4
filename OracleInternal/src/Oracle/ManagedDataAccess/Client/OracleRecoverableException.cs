/*
 * Wraps an OracleException in a DbException subtype and keeps the original in a read-only field
 * that only the constructor sets.
 */
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    internal sealed class OracleRecoverableException : DbException
    {
        private readonly OracleException m_actualEx;

        internal OracleRecoverableException(OracleException ex)
        {
            m_actualEx = ex;
        }
    }
}
