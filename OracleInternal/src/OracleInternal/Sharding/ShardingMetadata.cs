using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Sharding
{
    /// <summary>
    /// Routing Key.
    /// This class wraps the sharding key and super sharding key objects.
    /// Useful for implementing computing routing keys.
    /// </summary>
    internal class RoutingKey : IEquatable<RoutingKey>
    {
        internal RoutingKey(ShardingKeys keys, SuperShardingKeys superShardingKeys)
        {
            this.SuperShardingKeys = superShardingKeys;
            this.ShardingKeys = keys;

            // The hash is computed once, in the constructor. Setting either key property later
            // leaves it stale, so a key already used in a dictionary or set must not be changed.
            int result = 1;
            // For example, with a super hash of 5 and a key hash of 7, the result is 31*(31*1+5)+7
            // = 1123. A null part counts as zero.
            result = 31 * result + (superShardingKeys == null ? 0 : superShardingKeys.GetHashCode());
            result = 31 * result + (keys == null ? 0 : keys.GetHashCode());
            this.hashCode = result;
        }
        internal SuperShardingKeys SuperShardingKeys { get; set; }
        internal ShardingKeys ShardingKeys { get; set; }

        int hashCode;
        public override int GetHashCode()
        {
            return hashCode;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RoutingKey key))
                return false;

            return Equals(key);
        }

        public bool Equals(RoutingKey other)
        {
            if (other == null)
            {
                return false;
            }
            // The static object.Equals, reached through the type names, handles null on both sides
            // before calling the instance Equals.
            if (OracleInternal.Sharding.SuperShardingKeys.Equals(this.SuperShardingKeys, other.SuperShardingKeys) && OracleInternal.Sharding.ShardingKeys.Equals(this.ShardingKeys, other.ShardingKeys))
                return true;
            return false;
        }

        public override string ToString()
        {
            string keysStr;
            string spKeysStr;
            keysStr = (ShardingKeys == null) ? "[]" : ShardingKeys.ToString();
            spKeysStr = (SuperShardingKeys == null) ? "[]" : SuperShardingKeys.ToString();
            return string.Format("Sharding Key = {0}, Super Sharding Key = {1}", keysStr, spKeysStr);
        }
    }

    /// <summary>
    /// Holds sharding(composite) key sub-metadata read from the database for a single
    /// table entity.
    /// 
    /// </summary>
    internal class ShardingMetadata
    {
        /// <summary>
        /// The empty form means not sharded on either level, with no key columns.
        /// </summary>
        internal ShardingMetadata()
        {
            ShardingType = ShardingType.NONE;
            SuperShardingType = ShardingType.NONE;
            ShardingKeyColumns = new List<SubKeyMetadata>();
            SuperShardingKeyColumns = new List<SubKeyMetadata>();
        }

        internal ShardingMetadata(ShardingType shardingType, ShardingType superShardingType, List<SubKeyMetadata> keyColumns, List<SubKeyMetadata> superKeyColumns)
        {
            ShardingType = shardingType;
            SuperShardingType = superShardingType;
            // The lists are kept as passed, not copied.
            ShardingKeyColumns = keyColumns;
            SuperShardingKeyColumns = superKeyColumns;
        }

        internal ShardingType ShardingType { get; set; }
        internal ShardingType SuperShardingType { get; set; }

        /// <summary>
        /// List of subKeyMetadata of all ShardingKeys
        /// </summary>
        internal List<SubKeyMetadata> ShardingKeyColumns { get; set; }

        /// <summary>
        /// List of subKeyMetadata of all SuperShardingKeys
        /// </summary>
        internal List<SubKeyMetadata> SuperShardingKeyColumns { get; set; }

        // columns have a shardinglevel and other sub-key column table with sharding level as SuperShardingKeyLevel
        // for parent key columns, SUPER_SHARDING_KEY_LEVEL
        internal static int SUPER_SHARDING_KEY_LEVEL = 0;

        // for sharding key columns SHARDING_KEY_LEVEL
        internal static int SHARDING_KEY_LEVEL = 1;
    }

    /// <summary>
    /// Describes the sharding(composite) key metadata, of a single subkey
    /// read from the database for a single table entity.
    /// This class is sortable on the order of column index .
    /// </summary>
    internal class SubKeyMetadata : IComparable<SubKeyMetadata>
    {
        internal SubKeyMetadata(int index, OracleDbType dataType, int charSet)
        {
            this.ColIndex = index;
            this.DataType = dataType;
            this.CharSet = charSet;
        }
        internal int ColIndex { get; set; }
        internal OracleDbType DataType { get; set; }
        internal int CharSet { get; set; }

        /// <summary>
        /// Returns -1 if knot is lower on the column index,
        /// Returns 0 if knot is the same (never)
        /// Return 1 otherwise.
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public int CompareTo(SubKeyMetadata o)
        {
            // A column index should appear only once per key, so two distinct objects with the
            // same ColIndex are rejected rather than reported equal. Sorting a list with duplicate
            // indexes throws.
            if (this == o)
                return 0;

            if (this.ColIndex == o.ColIndex)
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (this.ColIndex < o.ColIndex)
                return -1;

            return 1;
        }
    }
}
