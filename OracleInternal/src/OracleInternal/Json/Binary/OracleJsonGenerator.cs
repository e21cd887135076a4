/*
 * Provides the format-independent half of a streaming JSON generator. Concrete subclasses
 * implement the primitive and structural writes, and this class builds two things on top of them:
 * the keyed overloads and a walk over whole value trees. Every keyed overload writes the key and
 * then delegates to the matching unkeyed write, so a subclass only ever handles a key followed by
 * one value. Write(OracleJsonValue) recurses through objects and arrays and sends each scalar, by
 * its Oracle JSON type, to a protected hook. Each subclass therefore decides how database-specific
 * types such as timestamps, intervals or vectors are rendered.
 */
using System;
using OracleInternal.Json.Common;
using OracleInternal.Json.Sql;
using System.Numerics;
using System.Text.Json;

namespace OracleInternal.Json.Binary
{
  /// <summary>
  /// Every write returns the generator so calls can be chained; the keyed helpers pass back what
  /// the unkeyed write returns, except WriteStartObject(key), which returns this directly.
  /// </summary>
  internal abstract class OracleJsonGenerator : IOracleJsonGenerator
  {
    public abstract IOracleJsonGenerator WriteStartObject();

    public abstract IOracleJsonGenerator WriteStartArray();

    public abstract IOracleJsonGenerator WriteKey(string key);

    public abstract IOracleJsonGenerator Write(decimal value);

    public abstract IOracleJsonGenerator Write(BigInteger value);

    public abstract IOracleJsonGenerator Write(String value);

    public abstract IOracleJsonGenerator Write(char[] value, int strLen);

    public abstract IOracleJsonGenerator Write(int value);

    public abstract IOracleJsonGenerator Write(long value);

    public abstract IOracleJsonGenerator Write(double value);

    public abstract IOracleJsonGenerator Write(float value);

    public abstract IOracleJsonGenerator Write(bool value);

    public abstract IOracleJsonGenerator Write(DateTime value);

    public abstract IOracleJsonGenerator Write(string name, DateTime value);

    public abstract IOracleJsonGenerator Write(Period value);

    public abstract IOracleJsonGenerator Write(TimeSpan value);

    public abstract IOracleJsonGenerator Write(byte[] value);

    public abstract IOracleJsonGenerator WriteId(byte[] value);

    public abstract IOracleJsonGenerator Write(string key, byte[] value);

    public abstract IOracleJsonGenerator WriteNull();

    public abstract IOracleJsonGenerator WriteEnd();

    /// <summary>
    /// Writes the key, then opens the object; closing it with WriteEnd is left to the caller, as
    /// with the other Start methods.
    /// </summary>
    public IOracleJsonGenerator WriteStartObject(string key)
    {
      WriteKey(key);
      WriteStartObject();
      return this;
    }

    public IOracleJsonGenerator WriteStartArray(string key)
    {
      WriteKey(key);
      return WriteStartArray();
    }

    /// <summary>
    /// A key alone does not complete an entry: the unkeyed write that follows supplies the value,
    /// and that key-then-value order is the pattern every keyed overload here repeats.
    /// </summary>
    public IOracleJsonGenerator Write(string key, OracleJsonValue value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator Write(string key, string value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator Write(string key, BigInteger value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator Write(string key, decimal value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator Write(string key, int value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator Write(string key, long value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator Write(string key, double value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator Write(string key, float value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator Write(string key, bool value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator WriteNull(string key)
    {
      WriteKey(key);
      return WriteNull();
    }

    public IOracleJsonGenerator Write(string key, Period value)
    {
      WriteKey(key);
      return Write(value);
    }

    public IOracleJsonGenerator Write(string key, TimeSpan value)
    {
      WriteKey(key);
      return Write(value);
    }

    /// <summary>
    /// Emits a complete value tree in one call; the recursive walk balances every start with its
    /// end, so the caller adds no WriteEnd.
    /// </summary>
    public IOracleJsonGenerator Write(OracleJsonValue value)
    {
      WriteOracleJsonValue(value);
      return this;
    }

    /// <summary>
    /// Utf8JsonReader is a struct passed by value, so the wrapper reads from its own copy and the
    /// caller's reader keeps its position. The wrapper is given this generator as the target for
    /// the tokens it reads.
    /// </summary>
    public IOracleJsonGenerator WriteParser(Utf8JsonReader parser)
    {
      new JsonpGeneratorWrapper(this).WriteJsonParser(parser);
      return this;
    }

    /// <summary>
    /// Depth-first walk. An object becomes a start, then each key followed by its value, then an
    /// end; an array becomes a start, its elements in enumeration order, then an end. TRUE, FALSE
    /// and NULL use the public bool and null writes, and the other scalars go to the protected
    /// hooks. For example, an object holding key "a" with the array [1] produces WriteStartObject,
    /// WriteKey("a"), WriteStartArray, the number hook, WriteEnd, WriteEnd.
    /// </summary>
    private void WriteOracleJsonValue(OracleJsonValue value)
    {
      switch (value.GetOracleJsonType())
      {
        case OracleJsonType.OBJECT:
          WriteStartObject();
          IOracleJsonObject obj = (IOracleJsonObject)value;
          foreach (var entry in obj)
          {
            WriteKey(entry.Key);
            WriteOracleJsonValue(entry.Value);
          }
          WriteEnd();
          break;
        case OracleJsonType.ARRAY:
          WriteStartArray();
          IOracleJsonArray arr = (IOracleJsonArray)value;
          foreach (OracleJsonValue elem in arr)
          {
            WriteOracleJsonValue(elem);
          }
          WriteEnd();
          break;
        case OracleJsonType.BINARY:
          WriteBinary((OracleJsonBinary)value);
          break;
        case OracleJsonType.FLOAT:
          WriteFloat((OracleJsonFloat)value);
          break;
        case OracleJsonType.DOUBLE:
          WriteDouble((OracleJsonDouble)value);
          break;
        case OracleJsonType.DECIMAL:
          WriteOraNumber((OracleJsonDecimal)value);
          break;
        case OracleJsonType.STRING:
          WriteString((OracleJsonString)value);
          break;
        case OracleJsonType.TIMESTAMP:
          WriteTimestamp((OracleJsonTimestamp)value);
          break;
        case OracleJsonType.TIMESTAMPTZ:
          WriteTimestampTZ((OracleJsonTimestampTZ)value);
          break;
        case OracleJsonType.DATE:
          WriteDate((OracleJsonDate)value);
          break;
        case OracleJsonType.INTERVALDS:
          WriteIntervalDS((OracleJsonIntervalDS)value);
          break;
        case OracleJsonType.INTERVALYM:
          WriteIntervalYM((OracleJsonIntervalYM)value);
          break;
        case OracleJsonType.VECTOR:
          WriteVector((OracleJsonVector)value);
          break;
        case OracleJsonType.TRUE:
          Write(true);
          break;
        case OracleJsonType.FALSE:
          Write(false);
          break;
        case OracleJsonType.NULL:
          WriteNull();
          break;
        // A type with no case here writes nothing and makes no call on the generator.
        default:
          return;
      }
    }

    public abstract void Close();

    public abstract void Flush();

    /// <summary>
    /// Hooks reached from WriteOracleJsonValue for the matching type; each receives the value
    /// already cast to its concrete class.
    /// </summary>
    protected abstract IOracleJsonGenerator WriteBinary(OracleJsonBinary value);

    protected abstract IOracleJsonGenerator WriteDouble(OracleJsonDouble value);

    protected abstract IOracleJsonGenerator WriteFloat(OracleJsonFloat value);

    protected abstract IOracleJsonGenerator WriteOraNumber(OracleJsonDecimal value);

    protected abstract IOracleJsonGenerator WriteTimestamp(OracleJsonTimestamp value);

    protected abstract IOracleJsonGenerator WriteTimestampTZ(OracleJsonTimestampTZ value);

    protected abstract IOracleJsonGenerator WriteDate(OracleJsonDate value);

    protected abstract IOracleJsonGenerator WriteString(OracleJsonString value);

    protected abstract IOracleJsonGenerator WriteIntervalDS(OracleJsonIntervalDS value);

    protected abstract IOracleJsonGenerator WriteIntervalYM(OracleJsonIntervalYM value);

    protected abstract IOracleJsonGenerator WriteVector(OracleJsonVector value);
  }
}
