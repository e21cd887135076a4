using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Sharding
{
  /// <summary>
  /// This class represent a List Shard or Composite Shard topology for SuperShardingKeys
  /// </summary>
  internal class ListSuperShardingKeys : SuperShardingKeys
  {
    /// <summary>
    /// This constructor is used to obtain the key used to get connections from the connection pool
    /// This key is used to map a set of groups of logical sharding keys to a single connection.
    /// 
    /// </summary>
    /// <param name="keys">
    /// Each ShardingKey in the List must be the same value type 
    /// (ie. all String, or all Number, or all byte[] and so on)
    /// 
    /// A list of one or more physical sharding keys of ShardingKey type (Number, Raw or String)
    /// for a super sharding key representing a LIST topology.  
    /// A single ShardingKey is the super sharding key of a LIST Shard topology
    /// </param>
    internal ListSuperShardingKeys(List<OracleShardingKeyImpl> keys) : base()
    {
      // Unlike ListShardingKeys, a null list leaves m_keys null. Then GetHashCode and Equals throw
      // InvalidOperationException, and Contains throws NullReferenceException.
      if (keys != null)
      {
        m_keys = new List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>>(keys.Count);
        foreach (OracleShardingKeyImpl k in keys)
        {
          m_keys.Add(new System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>(k, k));
        }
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
    /// Compute the HashCode for this ListSuperShardingKeys
    /// </summary>
    /// <returns>The computed HashCode</returns>
    public override int GetHashCode()
    {
      if (Keys == null)
        throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

      int hash = 0;
      // The hash is an order-independent sum of the first items, matching the scheme used in
      // ListShardingKeys.
      for(int i = 0; i < Keys.Count; i++)
      {
        hash += Keys[i].Item1.GetHashCode();
      }
      return hash;
    }

    /// <summary>
    /// Check if these ShardingKeys contains the supplied key
    /// </summary>
    internal override bool Contains(OracleShardingKeyImpl key)
    {
      // Matches the (key, key) point pairs built in the constructor.
      return m_keys.Contains(new System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>(key, key));
    }

    /// <summary>
    /// Compare two ShardingKeys for equality.
    /// </summary>
    public override bool Equals(object obj)
    {
      ListSuperShardingKeys keys = obj as ListSuperShardingKeys;

      if (keys == null)
        return false;

      if (Keys == null || keys.Keys == null)
        throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

      // Comparison is element by element in stored order, so the same keys in another order are
      // not equal.
      if (Keys.Count != keys.Keys.Count)
        return false;

      for (int i = 0; i < Keys.Count; i++)
      {
        if (!Keys[i].Equals(keys.Keys[i]))
          return false;
      }
      return true;
    }

    private List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> m_keys;
  }
}
