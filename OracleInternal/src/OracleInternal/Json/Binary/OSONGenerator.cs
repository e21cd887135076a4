/*
 * Builds OSON binary output by forwarding each JSON write call to an OsonGeneratorState, which
 * holds the encoding options and writes to the output stream. The state is either created on its
 * own or taken from an OsonGeneratorStatePool, and Close hands a pooled state back. Scalar writers
 * pass values straight through. DateTime, TimeSpan and Period values are first turned into byte
 * arrays by OsonPrimitiveConversions, while SQL-typed values pass their raw bytes. Each write
 * returns this generator so calls can be chained.
 */
using System;
using System.Text;
using System.IO;
using System.Numerics;

using OracleInternal.Json.Common;
using OracleInternal.Json.Sql;

namespace OracleInternal.Json.Binary
{
  internal class OsonGenerator : OracleJsonGenerator
  {
    /// <summary>
    /// The only holder of encoding state and output; Close sets it to null, after which this
    /// generator no longer owns it.
    /// </summary>
    private OsonGeneratorState m_state;

    /// <summary>
    /// With no pool, the state is built with a null pool, so Close will not try to return it
    /// anywhere.
    /// </summary>
    internal OsonGenerator(OsonGeneratorStatePool pool, Stream outStream)
    {
      if (pool == null)
        m_state = new OsonGeneratorState(null, outStream);
      else
        m_state = pool.GetState(outStream);
      // Reset runs on both branches, so the state is bound to outStream however it was obtained.
      m_state.Reset(outStream);
    }

    public void Reset(Stream outStream)
    {
      m_state.Reset(outStream);
    }

    /// <summary>
    /// These option setters change the state directly, and the getters below read the same state
    /// fields back.
    /// </summary>
    public void SetTinyNodeStat(bool nodeValue)
    {
      m_state.SetTinyNodeStat(nodeValue);
    }

    public void SetUseRelativeOffsets(bool value)
    {
      m_state.SetUseRelativeOffsets(value);
    }

    public void SetSimpleValueSharing(bool value)
    {
      m_state.SetSimpleValueSharing(value);
    }

    public void SetLastValueSharing(bool value)
    {
      m_state.SetLastValueSharing(value);
    }

    public bool GetLastValueSharing()
    {
      return m_state.m_lastValueSharing;
    }

    public bool GetSimpleValuesharing()
    {
      return m_state.m_simpleValueSharing;
    }

    public bool GetRelativeOffsets()
    {
      return m_state.m_relativeOffsets;
    }

    /* methods with generic impl */

    public override IOracleJsonGenerator WriteStartObject()
    {
      m_state.WriteStartObject();
      return this;
    }

    public override IOracleJsonGenerator WriteKey(string key)
    {
      m_state.WriteKey(key);
      return this;
    }

    public override IOracleJsonGenerator WriteStartArray()
    {
      m_state.WriteStartArray();
      return this;
    }

    public override IOracleJsonGenerator WriteEnd()
    {
      m_state.WriteEnd();
      return this;
    }

    public override IOracleJsonGenerator Write(string value)
    {
      m_state.WriteString(value);
      return this;
    }

    /// <summary>
    /// Only the first strLen characters are used: for value {'a','b','c','d'} and strLen 2 the
    /// string written is "ab". A strLen above value.Length makes the String constructor throw.
    /// </summary>
    public override IOracleJsonGenerator Write(char[] value, int strLen)
    {
      /* used 0 start index for char buffer to avoid no of char loss count*/
      m_state.WriteString(new String(value, 0, strLen));
      return this;
    }

    public override IOracleJsonGenerator Write(decimal value)
    {
      m_state.WriteDecimal(value);
      return this;
    }

    /// <summary>
    /// BigInteger goes to an overload of the state's WriteDecimal that accepts a BigInteger, not to
    /// the decimal one.
    /// </summary>
    public override IOracleJsonGenerator Write(BigInteger value)
    {
      m_state.WriteDecimal(value);
      return this;
    }

    public override IOracleJsonGenerator Write(int value)
    {
      m_state.WriteSB4(value);
      return this;
    }

    public override IOracleJsonGenerator Write(long value)
    {
      m_state.WriteSB8(value);
      return this;
    }

    public override IOracleJsonGenerator Write(double value)
    {
      m_state.WriteDouble(value);
      return this;
    }

    public override IOracleJsonGenerator Write(bool value)
    {
      m_state.WriteBoolean(value);
      return this;
    }

    public override IOracleJsonGenerator WriteNull()
    {
      m_state.WriteNull();
      return this;
    }

    /* general method to close this generator */
    public override void Close()
    {
      // The null check makes a repeated Close do nothing. The state is closed before it goes back
      // to its pool, and the field is cleared because the pool may hand that same state to another
      // generator.
      if (m_state != null)
      {
        m_state.Close();
        if (m_state.m_pool != null)
        {
          m_state.m_pool.PutState(m_state);
        }
        m_state = null;
      }
    }

    /// <summary>
    /// The key is written before its value so the value belongs to that key in the open object; the
    /// DateTime overload below follows the same order.
    /// </summary>
    public override IOracleJsonGenerator Write(string key, byte[] value)
    {
      WriteKey(key);
      Write(value);
      return this;
    }

    public override IOracleJsonGenerator Write(string key, DateTime value)
    {
      WriteKey(key);
      Write(value);
      return this;
    }

    /* based on sql value types */

    public override IOracleJsonGenerator Write(byte[] bytes)
    {
      m_state.WriteBytes(bytes);
      return this;
    }

    public override IOracleJsonGenerator WriteId(byte[] bytes)
    {
      m_state.WriteId(bytes);
      return this;
    }

    /// <summary>
    /// The DateTime becomes timestamp bytes first, and the state's exception factory supplies any
    /// error raised during that conversion.
    /// </summary>
    public override IOracleJsonGenerator Write(DateTime instant)
    {
      byte [] timestampArr = OsonPrimitiveConversions.DateTimeToTimestamp(m_state.GetExceptionFactory(), instant);
      m_state.WriteTimestamp(timestampArr);
      return this;
    }

    public override IOracleJsonGenerator Write(float value)
    {
      m_state.WriteFloat(value);
      return this;
    }

    /// <summary>
    /// Follows the same path as Write(DateTime), but the value is converted to the date form and
    /// written with WriteDate.
    /// </summary>
    public IOracleJsonGenerator WriteDate(DateTime instant)
    {
      byte[] dateArr = OsonPrimitiveConversions.DateTimeToDate(m_state.GetExceptionFactory(), instant);
      m_state.WriteDate(dateArr);
      return this;
    }

    /* Accepts time duration as parameter and converts to internal representation of day time interval */
    public IOracleJsonGenerator WriteIntervalDS(TimeSpan value)
    {
      byte[] intervalDSArr = OsonPrimitiveConversions.DurationToIntervalDS(value);
      m_state.WriteIntervalDS(intervalDSArr);
      return this;
    }

    /* Accepts two numeric value years and months to form value for year-to-month interval and convert to internal representation */
    internal IOracleJsonGenerator WriteIntervalYM(Period value) 
    {
      byte[] intervalYMArr = OsonPrimitiveConversions.PeriodToIntervalYM(m_state.GetExceptionFactory(), value);
      m_state.WriteIntervalYM(intervalYMArr);
      return this;
    }

    public IOracleJsonGenerator WriteNumberAsString(decimal bd)
    {
      m_state.WriteNumberAsString(bd);
      return this;
    }

    /// <summary>
    /// Binary values flagged as ids are written with WriteId, and all others are written as plain
    /// bytes.
    /// </summary>
    protected override IOracleJsonGenerator WriteBinary(OracleJsonBinary value)
    {
      byte[] tempBytes = value.GetBytes();
      if (value.IsId())
        m_state.WriteId(tempBytes);
      else
        m_state.WriteBytes(tempBytes);
      return this;
    }

    protected override IOracleJsonGenerator WriteDouble(OracleJsonDouble value)
    {
      return Write(value.DoubleValue());
    }

    protected override IOracleJsonGenerator WriteFloat(OracleJsonFloat value)
    {
      return Write(value.FloatValue());
    }

    public void WriteDecimal(decimal value)
    {
      m_state.WriteDecimal(value);
    }

    public void WriteSB4(int value)
    {
      m_state.WriteSB4(value);
    }

    public void WriteSB8(long value)
    {
      m_state.WriteSB8(value);
    }

    /// <summary>
    /// The OracleJson-typed overloads from here on already hold encoded bytes, so Raw() is passed
    /// through without conversion.
    /// </summary>
    protected override IOracleJsonGenerator WriteOraNumber(OracleJsonDecimal value)
    {
      m_state.WriteOraNumber(value);
      return this;
    }

    protected override IOracleJsonGenerator WriteTimestamp(OracleJsonTimestamp value)
    {
      m_state.WriteTimestamp(value.Raw());
      return this;
    }

    /// <summary>
    /// Timestamps with and without time zone both go through WriteTimestamp with their raw bytes.
    /// </summary>
    protected override IOracleJsonGenerator WriteTimestampTZ(OracleJsonTimestampTZ value)
    {
      m_state.WriteTimestamp(value.Raw());
      return this;
    }

    protected override IOracleJsonGenerator WriteDate(OracleJsonDate value)
    {
      m_state.WriteDate(value.Raw());
      return this;
    }

    protected override IOracleJsonGenerator WriteIntervalDS(OracleJsonIntervalDS value)
    {
      m_state.WriteIntervalDS(value.Raw());
      return this;
    }

    protected override IOracleJsonGenerator WriteIntervalYM(OracleJsonIntervalYM value)
    {
      m_state.WriteIntervalYM(value.Raw());
      return this;
    }

    /// <summary>
    /// Vectors cannot be written by this generator and always raise NotSupportedException.
    /// </summary>
    protected override IOracleJsonGenerator WriteVector(OracleJsonVector value)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Re-enters the public Write(string) with the value's text, so strings take one encoding path.
    /// </summary>
    protected override IOracleJsonGenerator WriteString(OracleJsonString value)
    {
      return Write(value.GetJsonString()); 
    }

    public override void Flush()
    {
    }

    /* Write  accepts object IntervalYM as parameter and converts to internal representation of year month interval */
    public override IOracleJsonGenerator Write(Period p)
    {
      // Uses the same conversion as WriteIntervalYM(Period) above.
      m_state.WriteIntervalYM(OsonPrimitiveConversions.PeriodToIntervalYM(m_state.GetExceptionFactory(), p));
      return this;
    }

    /* Write  accepts object IntervalDS as parameter and converts to internal representation of day time interval */
    public override IOracleJsonGenerator Write(TimeSpan d)
    {
      // Uses the same conversion as WriteIntervalDS(TimeSpan) above.
      m_state.WriteIntervalDS(OsonPrimitiveConversions.DurationToIntervalDS(d));
      return this;
    }
  }
}
