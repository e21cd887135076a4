/*
 * Wraps an Oracle DATE in raw byte form, built either from bytes kept as they are or from a
 * DateTime through OsonPrimitiveConversions. It converts back to a DateTime or to text on demand,
 * and each conversion reports errors through the shared Oracle exception factory.
 */
using System;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;

namespace OracleInternal.Json.Sql
{
  internal class OracleJsonDate : OracleJsonValue
  {
    private byte[] m_raw;

    internal OracleJsonDate(byte[] raw)
    {
      m_raw = raw;
    }

    internal OracleJsonDate(DateTime i)
    {
      m_raw = OsonPrimitiveConversions.DateTimeToDate(GetExceptionFactory(), i);
    }

    /// <summary>
    /// Returns OracleJsonType.DATE
    /// </summary>
    public override OracleJsonType GetOracleJsonType()
    {
      return OracleJsonType.DATE;
    }

    // not supported in public api
    /// <summary>
    /// Converts the target json date into json string
    /// </summary>
    /// <returns></returns>
    public override String ToJsonString()
    {
      return OracleJsonSerializer.SerializeString(GetJsonString());
    }

    /// <summary>
    /// The raw value is first turned into a local DateTime and then shifted to UTC, so the result
    /// has the UTC kind.
    /// </summary>
    internal DateTime GetDateTime()
    {
      var raw = m_raw;
      return OsonPrimitiveConversions.DateToLocalDateTime(GetExceptionFactory(), raw).ToUniversalTime();
    }

    internal string GetJsonString()
    {
      return OsonPrimitiveConversions.DateToString(GetExceptionFactory(), m_raw);
    }

    internal byte[] Raw()
    {
      return m_raw;
    }

    internal OracleJsonDate getDATE()
    {
      return this;
    }

    internal IExceptionFactory GetExceptionFactory()
    {
      return OracleJsonExceptions.ORACLE_FACTORY;
    }
  }
}
