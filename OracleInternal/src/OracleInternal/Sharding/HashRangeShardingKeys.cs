/*
 * Holds one hash range, given by a low and a high sharding key, as ShardingKeys for a hash-sharded
 * topology. Equality and hashing use KeyLow and KeyHigh, and Split cuts the range at a boundary
 * key into at most two ranges.
 */
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Sharding
{
  internal class HashRangeShardingKeys : ShardingKeys
  {
    internal HashRangeShardingKeys(OracleShardingKeyImpl keyHigh,
                                        OracleShardingKeyImpl keyLow) : base()
    {
      KeyHigh = keyHigh;
      KeyLow = keyLow;

      m_keys = new List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>>(1);
      // The tuple stores low first and high second, the reverse of the constructor's argument
      // order.
      m_keys.Add(new System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>(keyLow, keyHigh));
    }

    internal OracleShardingKeyImpl KeyHigh { get; set; }
    internal OracleShardingKeyImpl KeyLow { get; set; }

    internal override System.Collections.Generic.List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> Keys
    {
      get
      {
        return m_keys;
      }
      set
      {
        // Replaces only the list; KeyLow and KeyHigh, which GetHashCode and Equals use, stay as
        // they were.
        m_keys = value;
      }
    }

    public override int GetHashCode()
    {
      return (31 * KeyLow.GetHashCode()) + KeyHigh.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      HashRangeShardingKeys keys = obj as HashRangeShardingKeys;
      if (keys == null)
        return false;

      // The check on this instance's bounds runs only after obj is known to be a
      // HashRangeShardingKeys.
      if (KeyLow == null || KeyHigh == null)
        throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

      if (KeyLow.Equals(keys.KeyLow) && KeyHigh.Equals(keys.KeyHigh))
        return true;
      return false;
    }

    /// <summary>
    /// Split this HashRangeShardingKeys into two new HashRangeShardingKeys
    /// </summary>
    internal List<ShardingKeys> Split(OracleShardingKeyImpl boundaryHash)
    {
      // The boundary becomes the high end of the lower piece and the low end of the upper piece.
      // For example, low 0, high 100 and boundary 40 give ranges 0 to 40 and 40 to 100, while
      // boundary 0 gives only 0 to 100. Arguments go in high, low order.
      List<ShardingKeys> rc = new List<ShardingKeys>(2);
      if (boundaryHash.ShardKeyOraHash > KeyLow.ShardKeyOraHash)
        rc.Add(new HashRangeShardingKeys(boundaryHash, KeyLow));
      if (KeyHigh.ShardKeyOraHash > boundaryHash.ShardKeyOraHash)
        rc.Add(new HashRangeShardingKeys(KeyHigh, boundaryHash));
      return rc;
    }

    private List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> m_keys;
  }
}
