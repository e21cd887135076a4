using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Sharding
{
  /// <summary>
  /// This class represent a List Shard or Composite Shard topology
  /// </summary>
  internal class ListShardingKeys : ShardingKeys
  {
    /// <summary>
    /// This constructor is used to obtain the key used to get connections from the connection pool
    /// This key is used to map a set of one or more physical sharding keys to a single connection.
    ///  
    /// </summary>
    /// <param name="keys">A list of physical sharding keys of type ShardingKey(Number, String,Bytes) </param>
    internal ListShardingKeys(List<OracleShardingKeyImpl> keys) : base()
    {
      // A null list gives an empty set rather than a null Keys.
      if (keys != null)
      {
        m_keys = new List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>>(keys.Count);
        foreach (OracleShardingKeyImpl k in keys)
        {
          // List keys are stored as point pairs (k, k), so tuple equality in Contains and Equals
          // compares the keys themselves.
          m_keys.Add(new System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>(k, k));
        }
      }
      else
      {
        m_keys = new List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>>();
      }
    }

    internal override System.Collections.Generic.List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> Keys
    {
      get
      {
        return m_keys;
      }
      set
      {
        m_keys = value;
      }
    }

    /// <summary>
    /// Check if these ShardingKeys contains the supplied key
    /// </summary>
    internal override bool Contains(OracleShardingKeyImpl key)
    {
      return m_keys.Contains(new System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>(key, key));
    }

    /// <summary>
    /// Compute the hash 
    /// </summary>
    public override int GetHashCode()
    {
      if (Keys == null)
        throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

      int hash = 0;
      // Adding the item hashes together makes the hash ignore order. Equals, however, compares
      // keys position by position, so the same keys in a different order hash alike but are not
      // equal.
      for (int i = 0; i < Keys.Count; i++)
        hash += Keys[i].Item1.GetHashCode();

      return hash;
    }

    /// <summary>
    /// Compare two ShardingKeys for equality.
    /// </summary>
    public override bool Equals(object obj)
    {
      ListShardingKeys keys = obj as ListShardingKeys;
      if (keys == null)
        return false;

      if (Keys == null || keys.Keys == null)
        throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

      if (Keys.Count != keys.Keys.Count)
        return false;

      for (int i = 0; i < Keys.Count; i++)
      {
        // Order matters here: the same keys in another order are not equal.
        if (!Keys[i].Equals(keys.Keys[i]))
          return false;
      }
      return true;
    }

    private List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> m_keys;
  }
}
