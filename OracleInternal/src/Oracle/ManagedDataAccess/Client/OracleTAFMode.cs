/*
 * Holds a transparent application failover setting: failover type, restore mode, retry count and
 * delay. All four are set by a constructor and exposed read-only. The parameterless constructor
 * gives None and NONE with zero retries and zero delay. The two-argument constructor also keeps
 * zero retries and delay. Only the four-argument constructor checks its counts.
 */
using System;

namespace Oracle.ManagedDataAccess.Client
{
    internal sealed class OracleTAFMode
    {
        internal OracleFailoverType m_failoverType;
        internal OracleFailoverRestore m_failoverRestore;
        /// <summary>
        /// No unit is given here for retries or delay. Every constructor leaves both of them
        /// non-negative.
        /// </summary>
        internal int m_failoverRetries;
        internal int m_failoverDelay;

        public OracleTAFMode()
        {
            m_failoverType = OracleFailoverType.None;
            m_failoverRestore = OracleFailoverRestore.NONE;
            m_failoverRetries = 0;
            m_failoverDelay = 0;
        }

        public OracleTAFMode(OracleFailoverType failoverType,
            OracleFailoverRestore failoverRestore)
        {
            m_failoverType = failoverType;
            m_failoverRestore = failoverRestore;
            m_failoverRetries = 0;
            m_failoverDelay = 0;
        }

        public OracleTAFMode(OracleFailoverType failoverType,
            OracleFailoverRestore failoverRestore,
            int failoverRetries,
            int failoverDelay)
        {
            m_failoverType = failoverType;
            m_failoverRestore = failoverRestore;
            // Zero is accepted for both counts. A negative value, such as failoverRetries of -1,
            // throws ArgumentException before either count is stored.
            if (failoverRetries < 0)
            {
                throw new ArgumentException("Invalid value provided for failoverRetries");
            }
            if (failoverDelay < 0)
            {
                throw new ArgumentException("Invalid value provided for failoverDelay");
            }
            m_failoverRetries = failoverRetries;
            m_failoverDelay = failoverDelay;
        }

        public OracleFailoverType FailoverType
        {
            get
            {
                return m_failoverType;
            }
        }

        public OracleFailoverRestore FailoverRestore
        {
            get
            {
                return m_failoverRestore;
            }
        }

        public int FailoverRetries
        {
            get
            {
                return m_failoverRetries;
            }
        }

        public int FailoverDelay
        {
            get
            {
                return m_failoverDelay;
            }
        }

    }
}
