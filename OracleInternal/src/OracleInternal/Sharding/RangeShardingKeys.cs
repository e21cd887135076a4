/*
 * Holds a low and a high sharding key as one range, in a plain form and a super-key form, and
 * compares two such ranges by their bounds. Each constructor seeds Keys with a single (low, high)
 * pair. Equality and hashing read only KeyLow and KeyHigh.
 */
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Sharding
{
    internal class RangeShardingKeys : ShardingKeys
    {
        private List<Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> m_keys;

        /// <summary>
        /// Parameters come high-first, but the tuple stores low as Item1 and high as Item2.
        /// </summary>
        internal RangeShardingKeys(OracleShardingKeyImpl keyHigh, OracleShardingKeyImpl keyLow)
        {
            this.KeyHigh = keyHigh;
            this.KeyLow = keyLow;

            this.m_keys = new List<Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>>(1);
            this.m_keys.Add(new Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>(keyLow, keyHigh));
        }

        /// <summary>
        /// Replacing this list leaves KeyLow and KeyHigh unchanged, so Equals and GetHashCode do
        /// not see it.
        /// </summary>
        internal override List<Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> Keys
        {
            set
            {
                this.m_keys = value;
            }
            get
            {
                return m_keys;
            }
        }

        internal OracleShardingKeyImpl KeyHigh { get; set; }

        internal OracleShardingKeyImpl KeyLow { get; set; }

        /// <summary>
        /// Combines the two bound hashes. E.g. a low hash of 2 and a high hash of 5 give 31*2+5 =
        /// 67, while swapping the bounds gives 36, so order matters.
        /// </summary>
        public override int GetHashCode() => (31 * KeyLow.GetHashCode() + KeyHigh.GetHashCode());

        /// <summary>
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>True if obj is a RangeShardingKeys object with equal keys, 
        /// False otherwise</returns>
        public override bool Equals(object obj)
        {
            // Any object that is not a RangeShardingKeys is unequal, and this instance's bounds
            // are not checked in that case.
            if (!(obj is RangeShardingKeys keys))
                return false;

            // Throws InvalidOperationException when this instance lacks either bound.
            if (KeyLow == null || KeyHigh == null)
            {
                throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));
            }
            if (this.KeyLow.Equals(keys.KeyLow) && this.KeyHigh.Equals(keys.KeyHigh))
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Base class for holding sharding composite key values
    /// </summary>
    internal class RangeSuperShardingKeys : SuperShardingKeys
    {
        /// <summary>
        /// List of key pairs that define the list value range that the range part must match as well
        /// </summary>
        private List<Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> m_keys;

        /// <summary>
        /// Same layout as RangeShardingKeys: parameters come high-first and are stored as a (low,
        /// high) tuple.
        /// </summary>
        internal RangeSuperShardingKeys(OracleShardingKeyImpl keyHigh, OracleShardingKeyImpl keyLow)
        {
            this.KeyHigh = keyHigh;
            this.KeyLow = keyLow;

            this.m_keys = new List<Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>>(1);
            this.m_keys.Add(new Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>(keyLow, keyHigh));
        }

        internal override List<Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> Keys
        {
            set
            {
                this.m_keys = value;
            }
            get
            {
                return m_keys;
            }
        }

        internal OracleShardingKeyImpl KeyHigh { get; set; }

        internal OracleShardingKeyImpl KeyLow { get; set; }
        /// <summary>
        /// Uses the same 31*low+high combination as RangeShardingKeys. A plain range and a super
        /// range with equal bounds therefore hash alike, but they never compare equal, because each
        /// Equals checks its own type.
        /// </summary>
        public override int GetHashCode() => (31 * KeyLow.GetHashCode() + KeyHigh.GetHashCode());

        /// <summary>
        /// check if the other object shards to the same set
        /// of superkeys
        /// </summary>
        /// <param name="obj">RangeSuperShardingKeys object</param>
        public override bool Equals(object obj)
        {
            if (!(obj is RangeSuperShardingKeys superKeys))
                return false;

            if (KeyLow == null || KeyHigh == null)
            {
                // we encountered an empty shardingKeyRange here    
                throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));
            }
            // Both bounds must match; the Keys list is not compared.
            if (KeyLow.Equals(superKeys.KeyLow) && KeyHigh.Equals(superKeys.KeyHigh))
            {
                return true;
            }
            return false;
        }
    }
}
