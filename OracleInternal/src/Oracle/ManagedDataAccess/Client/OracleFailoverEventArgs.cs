/*
 * Carries the failover type and failover event for a connection's failover notification. All of
 * the data is fixed at construction and read through get-only properties.
 */
using System;

namespace Oracle.ManagedDataAccess.Client
{
    internal sealed class OracleFailoverEventArgs : EventArgs
    {

        OracleConnection m_FailoverCtx;
        OracleFailoverType m_FailoverType;
        OracleFailoverEvent m_FailoverEvent;

        public OracleFailoverType FailoverType
        {
            get
            {
                return m_FailoverType;
            }
        }

        public OracleFailoverEvent FailoverEvent
        {
            get
            {
                return m_FailoverEvent;
            }
        }

        /// <summary>
        /// All three fields are set only here, so each args object keeps the values it was built
        /// with.
        /// </summary>
        internal OracleFailoverEventArgs(OracleConnection conn,
            OracleFailoverType fo_type,
            OracleFailoverEvent fo_event)
        {
            m_FailoverCtx = conn;
            m_FailoverType = fo_type;
            m_FailoverEvent = fo_event;
        }
    }
}
