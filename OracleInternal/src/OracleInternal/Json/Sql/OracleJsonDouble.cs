/*
 * Stores a JSON number as a .NET double and returns it directly from DoubleValue rather than going
 * through a decimal. GetJsonString maps infinities to the quoted markers shared with
 * OracleJsonDecimal and NaN to its own quoted marker, so these values are written as JSON strings.
 */
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;
using System.Globalization;
using System.Numerics;

namespace OracleInternal.Json.Sql
{
  internal class OracleJsonDouble : OracleJsonNumber
  {
    #region string NAN
    internal static string NAN = "\"Nan\"";
    #endregion

    private double m_value;

    internal OracleJsonDouble(double value)
    {
      m_value = value;
    }

    /// <summary>
    /// Returns OracleJsonType.DOUBLE
    /// </summary>
    public override OracleJsonType GetOracleJsonType()
    {
      return OracleJsonType.DOUBLE;
    }
    internal override decimal BigDecimalValue()
    {
      // The explicit cast throws OverflowException for NaN, for infinities and for values beyond
      // decimal's range.
      return (decimal)m_value;
    }
    internal override double DoubleValue()
    {
      return m_value;
    }

    internal override string GetJsonString()
    {
      if (double.IsPositiveInfinity(m_value))
      {
        return OracleJsonDecimal.POSITIVE_INF;
      }
      else if (double.IsNegativeInfinity(m_value))
      {
        return OracleJsonDecimal.NEGATIVE_INF;
      }
      else if (double.IsNaN(m_value))
      {
        return OracleJsonDouble.NAN;
      }
      else
      {
        // Uses the invariant culture's formatting, so the separator is always '.'.
        return m_value.ToString(CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// Returns a new instance holding the same value.
    /// </summary>
    internal OracleJsonDouble GetDOUBLE()
    {
      return new OracleJsonDouble(m_value);
    }
  }
}
