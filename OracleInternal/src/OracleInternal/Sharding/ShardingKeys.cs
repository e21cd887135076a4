/*
 * Base for the key sets used to match connections to shards. Subclasses supply Keys as a list of
 * low and high key tuples, and the base provides null-aware equality and a printed form.
 */
using System.Collections.Generic;
using System.Text;

namespace OracleInternal.Sharding
{
  internal abstract class ShardingKeys
  {
    internal virtual List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> Keys
    {
      get;
      set;
    }

    /// <summary>
    /// Check if these ShardingKeys contain the supplied key
    /// </summary>
    internal virtual bool Contains(OracleShardingKeyImpl key)
    {
      // The base instance contains no key; subclasses override this.
      return false;
    }

    internal virtual int CompareTo(ShardingKeys shardingKeys)
    {
      return 0;
    }
    /// <summary>
    /// Two nulls are equal, and a single null or any object that is not ShardingKeys is unequal.
    /// Otherwise objA's own Equals override decides.
    /// </summary>
    public static bool Equals(object objA, object objB)
    {
      if (objA == null && objB == null)
        return true;
      if (objA == null || objB == null)
        return false;
      if (!(objA is ShardingKeys) || !(objB is ShardingKeys))
        return false;
      return objA.Equals(objB);
    }


    public override string ToString()
    {
      // Keys is read once, so the null and empty check and the loop see the same list.
      List<System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl>> currentKeys = Keys;
      if(currentKeys == null || currentKeys.Count == 0)
      {
        return "[]";
      }
      StringBuilder sb = new StringBuilder();
      sb.Append("[");
      foreach(System.Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl> key in currentKeys)
      {
        // Each tuple prints as "(Item1, Item2)", with no separator between tuples, for example
        // "[(a, a)(b, b)]".
        sb.Append("(");
        sb.Append(key.Item1.ToString());
        sb.Append(", ");
        sb.Append(key.Item2.ToString());
        sb.Append(")");
      }
      sb.Append("]");
      return sb.ToString();
    }
  }
}
