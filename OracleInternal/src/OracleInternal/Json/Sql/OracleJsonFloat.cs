using System;
using System.Text;
using System.Globalization;
using OracleInternal.Json.Common;
using OracleInternal.Json.Binary;

namespace OracleInternal.Json.Sql
{
  internal class OracleJsonFloat : OracleJsonNumber
  {
    private const string s_NAN = "\"Nan\"";
    private float m_value;

    internal OracleJsonFloat(float value)
    {
      m_value = value;
    }

    /// <summary>
    /// Returns OracleJsonType.FLOAT
    /// </summary>
    public override OracleJsonType GetOracleJsonType()
    {
      return OracleJsonType.FLOAT;
    }

    /// <summary>
    /// Returns true if this oracle json float is equal to the provided object
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public override Boolean Equals(Object other)
    {
      if (other is OracleJsonFloat == false)
      {
        return false;
      }
      OracleJsonFloat os = (OracleJsonFloat)other;
      // Compares bit patterns. NaN therefore equals itself when the bits match, and 0.0 and -0.0
      // are unequal. GetHashCode uses the float hash, which treats 0.0 and -0.0 as equal.
      return BitConverter.ToInt32(BitConverter.GetBytes(m_value), 0) == BitConverter.ToInt32(BitConverter.GetBytes(os.FloatValue()), 0); 
    }

    /// <summary>
    /// Returns the hashcode for this oracle json float
    /// </summary>
    /// <returns></returns>
    public override Int32 GetHashCode()
    {
      return m_value.GetHashCode();
    }

    internal override decimal BigDecimalValue()
    {
      // Throws OverflowException for NaN, infinities or out-of-range values.
      return (decimal)m_value;
    }

    internal override float FloatValue()
    {
      return m_value;
    }

    internal override string GetJsonString()
    {
      if (float.IsPositiveInfinity(m_value))
      {
        return OracleJsonDecimal.POSITIVE_INF;
      }
      else if (float.IsNegativeInfinity(m_value))
      {
        return OracleJsonDecimal.NEGATIVE_INF;
      }
      else if (float.IsNaN(m_value))
      {
        return OracleJsonFloat.s_NAN;
      }
      else
      {
        // Uses invariant culture formatting.
        return m_value.ToString(CultureInfo.InvariantCulture);
      }
    }
  }
}
