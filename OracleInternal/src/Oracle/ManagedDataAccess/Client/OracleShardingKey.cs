/*
 * Exposes a sharding key that forwards its work to an OracleShardingKeyImpl created by Init. Both
 * constructors call Init first. Key values are added through SetShardingKey, and Build and
 * EncodeKeyinB64Format pass straight through to the impl.
 */
using System;
using OracleInternal.Sharding;

namespace Oracle.ManagedDataAccess.Client
{
    internal class OracleShardingKey : IDisposable
    {
        internal OracleShardingKeyImpl m_shardingKeyImpl;

        internal void Init()
        {
            m_shardingKeyImpl = new OracleShardingKeyImpl();
        }

        public OracleShardingKey()
        {
            Init();
        }

        /// <summary>
        /// The setter can swap in a different impl object. A null value makes every forwarding
        /// member throw NullReferenceException.
        /// </summary>
        internal OracleShardingKeyImpl ShardingKeyInternal
        {
            get
            {
                return m_shardingKeyImpl;
            }

            set
            {
                m_shardingKeyImpl = value;
            }
        }

        /// <summary>
        /// The flag is stored on the impl, so replacing ShardingKeyInternal also replaces this
        /// value.
        /// </summary>
        internal bool IsSuperShardingKey
        {
            get
            {
                return m_shardingKeyImpl.IsSuperShardingKey;
            }

            set
            {
                m_shardingKeyImpl.IsSuperShardingKey = value;
            }
        }

        public OracleShardingKey(OracleDbType oracleDbType, object data)
        {
            // Init has to run first, because m_shardingKeyImpl is null until it does.
            Init();
            m_shardingKeyImpl.SetShardingKey(oracleDbType, data);
        }

        public void SetShardingKey(OracleDbType oracleDbType, object data)
        {
            m_shardingKeyImpl.SetShardingKey(oracleDbType, data);
        }

        internal void Build()
        {
            m_shardingKeyImpl.Build();
        }

        internal string EncodeKeyinB64Format()
        {
            return m_shardingKeyImpl.EncodeKeyinB64Format();
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
