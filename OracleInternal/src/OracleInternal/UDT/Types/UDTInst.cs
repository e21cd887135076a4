/*
 * Root of the UDT instance types. It holds the UDT type that describes the value, exposes that
 * type's DB type, and leaves null checks and resource release to subclasses.
 */
using System;
using System.Text.Json;
using OracleInternal.UDT.Common;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.UDT.Types
{
    internal abstract class UDTInst : IUDTInst
    {
        protected UDTBasedType m_udtType;

        public abstract bool IsNull { get; }
        public abstract void ReleaseResource();
        internal static long MaxJsonLength = System.Int64.MaxValue;
        protected UDTInst(UDTBasedType udtType)
        {
            m_udtType = udtType;
        }

        public UDTDbType UDTDbType
        {
            get
            {
                // Read straight from the type, so all instances of one type report the same value.
                return m_udtType.m_udtDbType;
            }
        }

        public UDTBasedType UDTType
        {
            get
            {
                return m_udtType;
            }
        }
    }
}
