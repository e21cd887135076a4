/*
 * Holds a JSON number as Oracle NUMBER raw bytes, together with a target type that records whether
 * it came from a decimal, long or int; IsDec, IsSB4 and IsSB8 report that type. Numeric values are
 * computed from the raw bytes by OsonPrimitiveConversions. GetJsonString returns the quoted
 * infinity markers before falling back to decimal text with a '.' separator.
 */
using System;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;

namespace OracleInternal.Json.Sql
{
  internal class OracleJsonDecimal : OracleJsonNumber
  {
    private byte[] m_raw;
    private TargetType m_targetType = TargetType.DECIMAL;

    // These are different then .NET Double.NegativeInfinity which is "-Infinity".
    internal static string NEGATIVE_INF = "\"-Inf\"";
    internal static string POSITIVE_INF = "\"Inf\"";

    /// <summary>
    /// Leaves m_raw null and the target type DECIMAL until Reset supplies both.
    /// </summary>
    internal OracleJsonDecimal()
    {
    }

    internal OracleJsonDecimal(decimal value)
    {
      m_raw = OsonPrimitiveConversions.ToNumber(value);
    }

    internal OracleJsonDecimal(long value)
    {
      m_raw = OsonPrimitiveConversions.ToNumber(value);
      m_targetType = TargetType.LONG;
    }

    internal OracleJsonDecimal(Int32 value)
    {
      m_raw = OsonPrimitiveConversions.ToNumber((long)value);
      m_targetType = TargetType.INT;
    }

    /// <summary>
    /// A 22-byte input is read as length-prefixed: raw[0] gives the count of bytes kept, copied
    /// from raw[1] onward, so raw[0] = 3 keeps raw[1..3]. Any other length is stored as given.
    /// </summary>
    internal OracleJsonDecimal(byte[] raw, TargetType type)  
    {
      if (raw.Length == 22)
      {
        int exponentLength = raw[0];
        int mantissaLength = exponentLength;
        m_raw = new byte[exponentLength];
        Array.Copy(raw, 1, m_raw, 0, mantissaLength);
      }
      else
      {
        m_raw = raw;
      }
      this.m_targetType = type;
    }

    /// <summary>
    /// Returns OracleJsonType.DECIMAL
    /// </summary>
    public override OracleJsonType GetOracleJsonType()
    {
      return OracleJsonType.DECIMAL;
    }

    internal void Reset(byte[] raw, TargetType type)
    {
      m_raw = raw;
      this.m_targetType = type;
    }

    internal override decimal BigDecimalValue()
    {      
      return OsonPrimitiveConversions.ToBigDecimal(m_raw);
    }

    internal byte[] Raw()
    {
      return m_raw;
    }

    internal override string GetJsonString()
    {
      var raw = m_raw;
      int rawLength = raw.Length;

      // The infinity checks run only for raw values of at most two bytes; longer values go
      // straight to DecimalConv.
      if (rawLength <= 2)
      {
        if (OsonPrimitiveConversions.IsNegInf(raw, rawLength, 0))
        {
          return NEGATIVE_INF;
        }

        if (OsonPrimitiveConversions.IsPosInf(raw))
        {
          return POSITIVE_INF;
        }
      }
      return DecimalConv.ToString(m_raw, '.');
    }

    internal bool IsDec()
    {
      return this.m_targetType == TargetType.DECIMAL;
    }

    internal bool IsSB4()
    {
      return this.m_targetType == TargetType.INT;
    }

    internal bool IsSB8()
    {
      return this.m_targetType == TargetType.LONG;
    }

    internal virtual TargetType GetTargetType()
    {
      return this.m_targetType;
    }
  }
}
