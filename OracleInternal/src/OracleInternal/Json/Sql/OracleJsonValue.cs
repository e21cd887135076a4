using System;
using System.Numerics;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;
using System.Text.Encodings.Web;
using OracleInternal.Json.Sql;

namespace OracleInternal.Json.Sql
{
  internal class OracleJsonValue : IOracleJsonValue
  {
    internal string m_str;

    /// <summary>
    /// NULL, TRUE and FALSE are shared instances. Code elsewhere compares against them by
    /// reference, so they must never be replaced by equal copies.
    /// </summary>
    internal static OracleJsonValue NULL = new OracleJsonValue();

    internal static OracleJsonValue TRUE = new OracleJsonValue(OracleJsonType.TRUE, "true");

    internal static OracleJsonValue FALSE = new OracleJsonValue(OracleJsonType.FALSE, "false");

    /// <summary>
    /// Returns the JSON type of this value.
    /// </summary>
    public virtual OracleJsonType GetOracleJsonType()
    {
      return m_type;
    }

    // not supported in public api
    /// <summary>
    /// Returns a JSON-encoded representation of this object.
    /// </summary>
    public virtual String ToJsonString()
    {
      // The shared TRUE, FALSE and NULL values return m_str; otherwise the base returns an empty string.
      if (ReferenceEquals(this, NULL) || ReferenceEquals(this, TRUE) || ReferenceEquals(this, FALSE))
        return m_str;
      return String.Empty;
    }

    internal OracleJsonType m_type = OracleJsonType.NULL;

    internal OracleJsonValue()
    {
      m_type = OracleJsonType.NULL;
      m_str = "null";
    }

    internal OracleJsonValue(OracleJsonType jsonType, string jsonValue)
    {        
      m_type = jsonType;
      m_str = jsonValue;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an IJsonObject.
    /// </summary>
    /// <returns>IJsonObject</returns>
    public IOracleJsonObject AsJsonObject()
    {
      // These As* accessors are plain casts. Calling one on a value of another kind throws
      // InvalidCastException.
      return (IOracleJsonObject)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an IJsonArray.
    /// </summary>
    /// <returns>IJsonArray</returns>
    public IOracleJsonArray AsJsonArray()
    {
      return (IOracleJsonArray)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an JsonString.
    /// </summary>
    /// <returns>JsonString</returns>
    public OracleJsonString AsJsonString()
    {
      return (OracleJsonString)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an OracleJsonDecimal.
    /// </summary>
    /// <returns>OracleJsonDecimal</returns>
    public OracleJsonDecimal AsJsonDecimal()
    {
      return (OracleJsonDecimal)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an OracleJsonDouble.
    /// </summary>
    /// <returns>OracleJsonDouble</returns>
    public OracleJsonDouble AsJsonDouble()
    {
      return (OracleJsonDouble)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an OracleJsonFloat.
    /// </summary>
    /// <returns>OracleJsonFloat</returns>
    public OracleJsonFloat AsJsonFloat()
    {
      return (OracleJsonFloat)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an OracleJsonNumber.
    /// </summary>
    /// <returns>OracleJsonNumber</returns>
    public OracleJsonNumber AsJsonNumber()
    {
      return (OracleJsonNumber)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an OracleJsonIntervalDS.
    /// </summary>
    /// <returns>OracleJsonIntervalDS</returns>
    public OracleJsonIntervalDS AsJsonIntervalDS()
    {
      return (OracleJsonIntervalDS)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an OracleJsonIntervalYM.
    /// </summary>
    /// <returns>OracleJsonIntervalYM</returns>
    public OracleJsonIntervalYM AsJsonIntervalYM()
    {
      return (OracleJsonIntervalYM)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an OracleJsonTimestamp.
    /// </summary>
    /// <returns>OracleJsonTimestamp</returns>
    public OracleJsonTimestamp AsJsonTimestamp()
    {
      return (OracleJsonTimestamp)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an OracleJsonDate.
    /// </summary>
    /// <returns>OracleJsonDate</returns>
    public OracleJsonDate AsJsonDate()
    {
      return (OracleJsonDate)this;
    }

    /// <summary>
    /// Gets the value of this JsonValue object as an OracleJsonBinary.
    /// </summary>
    /// <returns>OracleJsonBinary</returns>
    public OracleJsonBinary AsJsonBinary()
    {
      return (OracleJsonBinary)this;
    }
  }
}
