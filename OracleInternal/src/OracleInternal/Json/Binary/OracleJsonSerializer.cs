/*
 * Turns generator calls into JSON text, written to a byte stream as UTF-8 or to a TextWriter
 * through the IJsonOutput sink held in m_writer. A StreamContext tracks the open containers and
 * whether a key is waiting for its value. Each structural or value write first asks WriteSeparator
 * whether a comma is due, then updates the context, then emits characters. Strings are quoted and
 * escaped here, and timestamps, dates, intervals and binary are converted to their JSON string
 * form and written as quoted strings. Numbers and vectors are written unquoted. I/O errors from
 * the sink are rethrown through the Oracle exception factory.
 */
using OracleInternal.Json.Common;
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text.Json;
namespace OracleInternal.Json.Binary
{
#pragma warning disable CS1591
  internal class OracleJsonSerializer : OracleJsonGenerator
  {
    internal const char MIN_HIGH_SURROGATE = '\uD800';
    internal const char MAX_HIGH_SURROGATE = '\uDBFF';
    internal const char RUBOUT = '\u007f';

    /// <summary>
    /// Output sink; every character of the produced JSON passes through it.
    /// </summary>
    internal IJsonOutput m_writer;
    /// <summary>
    /// Nesting state: WriteSeparator and WriteEnd read it, and its m_pendingKey flag suppresses the
    /// comma between a key and its value.
    /// </summary>
    internal StreamContext m_streamingCtx;
    /// <summary>
    /// Two hex characters per byte value, so the pair for byte b starts at offset b*2;
    /// EscapeUnicode reads from it instead of formatting numbers per character.
    /// </summary>
    private static string s_HexDigitPairs;

    static OracleJsonSerializer()
    {
      s_HexDigitPairs =
         "000102030405060708090A0B0C0D0E0F" +
         "101112131415161718191A1B1C1D1E1F" +
         "202122232425262728292A2B2C2D2E2F" +
         "303132333435363738393A3B3C3D3E3F" +
         "404142434445464748494A4B4C4D4E4F" +
         "505152535455565758595A5B5C5D5E5F" +
         "606162636465666768696A6B6C6D6E6F" +
         "707172737475767778797A7B7C7D7E7F" +
         "808182838485868788898A8B8C8D8E8F" +
         "909192939495969798999A9B9C9D9E9F" +
         "A0A1A2A3A4A5A6A7A8A9AAABACADAEAF" +
         "B0B1B2B3B4B5B6B7B8B9BABBBCBDBEBF" +
         "C0C1C2C3C4C5C6C7C8C9CACBCCCDCECF" +
         "D0D1D2D3D4D5D6D7D8D9DADBDCDDDEDF" +
         "E0E1E2E3E4E5E6E7E8E9EAEBECEDEEEF" +
         "F0F1F2F3F4F5F6F7F8F9FAFBFCFDFEFF";
    }

    /// <summary>
    /// Bytes go to the stream as UTF-8; both constructors start with a fresh context using the
    /// Oracle exception factory.
    /// </summary>
    internal OracleJsonSerializer(Stream stream)
    {
      this.m_writer = new UTF8JsonOutput(stream);
      this.m_streamingCtx = new StreamContext(GetExceptionFactory());
    }

    internal OracleJsonSerializer(TextWriter writer)
    {
      this.m_writer = new WriterJsonOutput(writer);
      this.m_streamingCtx = new StreamContext(GetExceptionFactory());
    }

    public override IOracleJsonGenerator WriteStartObject()
    {
      WriteSeparator();
      m_streamingCtx.StartObject();
      WriteAscii('{');
      return this;
    }

    public override IOracleJsonGenerator WriteStartArray()
    {
      WriteSeparator();
      m_streamingCtx.StartArray();
      WriteAscii('[');
      return this;
    }

    /// <summary>
    /// InObject is read before End is called, so the bracket matches the container being closed;
    /// any state that is not an object is closed with ']'.
    /// </summary>
    public override IOracleJsonGenerator WriteEnd()
    {
      if (m_streamingCtx.InObject())
      {
        m_streamingCtx.End();
        WriteAscii('}');
      }
      else
      { // in array
        m_streamingCtx.End();
        WriteAscii(']');
      }
      return this;
    }

    /// <summary>
    /// Primitive runs before the opening quote, so the comma and the context update come first.
    /// </summary>
    public override IOracleJsonGenerator Write(string value)
    {
      Primitive();
      WriteQuotedString(value, m_writer, GetExceptionFactory());
      return this;
    }

    /// <summary>
    /// Only the first strLen characters are escaped and written, so the array may be longer than
    /// the text.
    /// </summary>
    public override IOracleJsonGenerator Write(char[] value, int strLen)
    {
      Primitive();
      WriteQuotedString(value, strLen, m_writer, GetExceptionFactory());
      return this;
    }

    /// <summary>
    /// After the first entry, the comma is written before the key; PendingKey then marks the key so
    /// the value's own WriteSeparator writes no comma. Writing key a with 1 and then key b with 2
    /// inside an object gives {"a":1,"b":2}.
    /// </summary>
    public override IOracleJsonGenerator WriteKey(string key)
    {
      WriteSeparator();
      m_streamingCtx.PendingKey();
      WriteQuotedString(key, m_writer, GetExceptionFactory());
      WriteAscii(':');
      return this;
    }

    /// <summary>
    /// Quoting and escaping happen in WriteEscaped; an IOException from the sink is rethrown as an
    /// Oracle JSON I/O exception built by the given factory.
    /// </summary>
    internal static void WriteQuotedString(string value, IJsonOutput m_writer, IExceptionFactory f)
    {
      try
      {
        WriteEscaped(value, m_writer);
      }
      catch (IOException ioe)
      {
        throw OracleJsonExceptions.IO.Create(f, ioe);
      }
    }

    internal static void WriteQuotedString(char[] value, int strLen, IJsonOutput m_writer, IExceptionFactory f)
    {
      try
      {
        WriteEscaped(value, strLen, m_writer);
      }
      catch (IOException ioe)
      {
        throw OracleJsonExceptions.IO.Create(f, ioe);
      }
    }

    /// <summary>
    /// Produces the quoted, escaped JSON text of a string without any generator state, e.g. a"b
    /// becomes "a\"b" with the surrounding quotes. The sink is closed before the StringWriter is
    /// read, and a failure while closing surfaces as IllegalStateException.
    /// </summary>
    internal static string SerializeString(string value)
    {
      var osw = new StringWriter();
      var sb = new WriterJsonOutput(osw);
      WriteQuotedString(value, sb, null);
      try
      {
        sb.Close();
      }
      catch (IOException ioe)
      {
        throw new IllegalStateException(ioe.Message);
      }
      return osw.ToString();
    }

    public override IOracleJsonGenerator Write(decimal value)
    {
      Primitive();
      WriteBigDecimal(value);
      return this;
    }

    public override IOracleJsonGenerator Write(BigInteger value)
    {
      Primitive();
      WriteBigInteger(value);
      return this;
    }

    public override IOracleJsonGenerator Write(int value)
    {
      Primitive();
      WriteInt(value);
      return this;
    }

    public override IOracleJsonGenerator Write(long value)
    {
      Primitive();
      WriteLong(value);
      return this;
    }

    /// <summary>
    /// AssertFinite runs before Primitive, so NaN or an infinity throws FormatException before any
    /// comma is written or the context changes.
    /// </summary>
    public override IOracleJsonGenerator Write(double value)
    {
      AssertFinite(value);
      Primitive();
      WriteDouble(value);
      return this;
    }

    public override IOracleJsonGenerator Write(float value)
    {
      // The float widens to double for the check, so NaN and both infinities are rejected here
      // too.
      AssertFinite(value);
      Primitive();
      WriteFloat(value);
      return this;
    }

    public override IOracleJsonGenerator Write(bool value)
    {
      Primitive();
      WriteBoolean(value);
      return this;
    }

    public override IOracleJsonGenerator WriteNull()
    {
      Primitive();
      WriteNullInternal();
      return this;
    }

    /// <summary>
    /// Closes the context first, then the sink; an IOException while closing the sink is rethrown
    /// through the Oracle factory.
    /// </summary>
    public override void Close()
    {
      m_streamingCtx.Close();
      try
      {
        m_writer.Close();
      }
      catch (IOException ioe)
      {
        throw OracleJsonExceptions.IO.Create(GetExceptionFactory(), ioe);
      }
    }

    /// <summary>
    /// Factory for the wrapped I/O errors and the conversions in this class; SerializeString passes
    /// null instead.
    /// </summary>
    protected IExceptionFactory GetExceptionFactory()
    {
      return OracleJsonExceptions.ORACLE_FACTORY;
    }

    public override void Flush()
    {
      try
      {
        m_writer.Flush();
      }
      catch (IOException ioe)
      {
        throw OracleJsonExceptions.IO.Create(GetExceptionFactory(), ioe);
      }
    }

    protected override IOracleJsonGenerator WriteBinary(Sql.OracleJsonBinary value)
    {
      //Binary data is converted to a string before writing in text json form.
      return Write(value.GetJsonString());
    }

    protected override IOracleJsonGenerator WriteDouble(Sql.OracleJsonDouble value)
    {
      return WriteNumber(value);
    }

    protected override IOracleJsonGenerator WriteFloat(Sql.OracleJsonFloat value)
    {
      return WriteNumber(value);
    }

    protected override IOracleJsonGenerator WriteOraNumber(Sql.OracleJsonDecimal value)
    {
      return WriteNumber(value);
    }

    /// <summary>
    /// The number's own JSON text is written unquoted, after the separator and context step.
    /// </summary>
    internal IOracleJsonGenerator WriteNumber(Sql.OracleJsonNumber value)
    {
      Primitive();
      try
      {
        m_writer.WriteAscii(NumberToString(value));
      }
      catch (IOException ioe)
      {
        throw OracleJsonExceptions.IO.Create(GetExceptionFactory(), ioe);
      }
      return this;
    }

    internal string NumberToString(Sql.OracleJsonNumber n)
    {
      if (n != null)
      {
        return n.GetJsonString();
      }
      else
      {
        return n.ToJsonString();
      }
    }

    /// <summary>
    /// Timestamp, date and interval values become quoted JSON strings of their text form;
    /// Write(string) already performs the separator and context step.
    /// </summary>
    protected override IOracleJsonGenerator WriteTimestamp(Sql.OracleJsonTimestamp value)
    {
      return Write(value.GetJsonString());
    }

    protected override IOracleJsonGenerator WriteTimestampTZ(Sql.OracleJsonTimestampTZ  value)
    {
      return Write(value.GetJsonString());
    }

    protected override IOracleJsonGenerator WriteDate(Sql.OracleJsonDate value)
    {
      return Write(value.GetJsonString());
    }

    protected override IOracleJsonGenerator WriteIntervalDS(Sql.OracleJsonIntervalDS value)
    {
      return Write(value.GetJsonString());
    }

    protected override IOracleJsonGenerator WriteIntervalYM(Sql.OracleJsonIntervalYM value)
    {
      return Write(value.GetJsonString());
    }

    /// <summary>
    /// Unlike the temporal types, the vector's JSON text is inserted unquoted, so Primitive has to
    /// be called here.
    /// </summary>
    protected override IOracleJsonGenerator WriteVector(Sql.OracleJsonVector value)
    {
      Primitive();
      WriteAscii(value.GetJsonString());
      return this;
    }

    /// <summary>
    /// Passes the character array with its length, so the char[] overload escapes only that many
    /// characters.
    /// </summary>
    protected override IOracleJsonGenerator WriteString(Sql.OracleJsonString value)
    {
      return Write(value.GetCharArrRep(), value.GetStringLen());
    }

    /// <summary>
    /// Text passed here is written without escaping, so it must already be ASCII JSON.
    /// </summary>
    internal void WriteAscii(string s)
    {
      try
      {
        m_writer.WriteAscii(s);
      }
      catch (IOException ioe)
      {
        throw OracleJsonExceptions.IO.Create(GetExceptionFactory(), ioe);
      }
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal point, e.g. 1.5m is written as 1.5 under any
    /// thread culture.
    /// </summary>
    internal void WriteBigDecimal(decimal value)
    {
      WriteAscii(value.ToString(CultureInfo.InvariantCulture));
    }

    private void WriteBigInteger(BigInteger value)
    {
      WriteAscii(value.ToString());
    }

    internal void WriteInt(int value)
    {
      WriteAscii(value.ToString());
    }

    internal void WriteLong(long value)
    {
      WriteAscii(value.ToString());
    }

    /// <summary>
    /// ToString() here uses the invariant culture, so the text of non-integer values does not
    /// depend on the thread's culture.
    /// </summary>
    internal void WriteFloat(float value)
    {
      WriteAscii(value.ToString(CultureInfo.InvariantCulture));
    }

    internal void WriteDouble(double value)
    {
      WriteAscii(value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// bool.ToString gives True or False, and lower-casing yields the JSON literals true and false.
    /// </summary>
    internal void WriteBoolean(bool value)
    {
      WriteAscii(value.ToString().ToLower());
    }

    internal void WriteNullInternal()
    {
      WriteAscii("null");
    }

    /// <summary>
    /// The cast keeps only the low byte, so only ASCII characters come out unchanged.
    /// </summary>
    internal void WriteAscii(char c)
    {
      try
      {
        m_writer.WriteAscii((byte)c);
      }
      catch (IOException ioe)
      {
        throw OracleJsonExceptions.IO.Create(GetExceptionFactory(), ioe);
      }
    }

    /// <summary>
    /// Entry point for every scalar write: the comma check reads the context before Primitive
    /// updates it.
    /// </summary>
    internal void Primitive()
    {
      WriteSeparator();
      m_streamingCtx.Primitive();
    }

    /// <summary>
    /// A comma is needed only when the current container already has a child and no key is waiting.
    /// Right after WriteKey the pending flag is set, so the value follows the colon directly.
    /// </summary>
    internal void WriteSeparator()
    {
      if (m_streamingCtx.HasChildren() && !m_streamingCtx.m_pendingKey)
      {
        WriteAscii(',');
      }
    }

    internal static void EscapeUnicode(int codePoint, IJsonOutput m_writer)
    {
      m_writer.WriteAscii("\\u");
      m_writer.WriteAscii(s_HexDigitPairs, ((codePoint >> 8) & 0xff) * 2, 2);
      m_writer.WriteAscii(s_HexDigitPairs, (codePoint & 0xff) * 2, 2);
    }

    internal static void WriteEscapedChar(char c, IJsonOutput m_writer)
    {
      switch (c)
      {
        case '\n':
          {
            m_writer.WriteAscii("\\n");
            break;
          }
        case '\r':
          {
            m_writer.WriteAscii("\\r");
            break;
          }
        case '\t':
          {
            m_writer.WriteAscii("\\t");
            break;
          }
        case '\f':
          {
            m_writer.WriteAscii("\\f");
            break;
          }
        case '\\':
          {
            m_writer.WriteAscii("\\\\");
            break;
          }
        case '"':
          {
            m_writer.WriteAscii("\\\"");
            break;
          }
        default:
          {
            EscapeUnicode(c, m_writer);
            break;
          }
      }
    }

    /// <summary>
    /// Copies each run of characters that needs no escaping in a single call, splitting only at
    /// characters that must be escaped. A run made only of ASCII goes through WriteAscii; once a
    /// character above 0x7F appears, the run is UTF-8 encoded with Write. The flag resets after
    /// each escape, and clen is recomputed as i - last before it is used. For a"é, "a" is written
    /// as ASCII, the quote as \", and é is encoded, all between the outer quotes.
    /// </summary>
    internal static void WriteEscaped(string value, IJsonOutput m_writer)
    {
      bool ascii = true;
      var clen = 0;
      var last = 0;
      m_writer.WriteAscii('"');
      int i;
      for (i = 0; i < value.Length; i++)
      {
        var c = value[i];
        // Control characters below 0x20, backslash, quote and DEL are escaped; every other
        // character is copied as part of a run.
        if (c < 0x0020 || c == '\\' || c == '"' || c == RUBOUT)
        {
          clen = i - last;
          if (!ascii)
          {
            m_writer.Write(value, last, clen);
          }
          else if (clen > 0)
          {
            m_writer.WriteAscii(value, last, clen);
          }
          last = i + 1;
          ascii = true;
          WriteEscapedChar(c, m_writer);
        }
        else if (c <= 0x7f)
        {
          clen++;
        }
        else
        {
          ascii = false;
          clen++;
        }
      }
      // Writes the final run after the loop; for an empty string nothing appears between the two
      // quotes.
      clen = i - last;
      if (!ascii)
      {
        m_writer.Write(value, last, clen);
      }
      else if (clen > 0)
      {
        m_writer.WriteAscii(value, last, clen);
      }
      m_writer.WriteAscii('"');
    }

    /// <summary>
    /// Same algorithm as the string overload, bounded by strLen rather than by the array length.
    /// </summary>
    internal static void WriteEscaped(char[] value, int strLen, IJsonOutput m_writer)
    {
      bool ascii = true;
      var clen = 0;
      var last = 0;
      m_writer.WriteAscii('"');
      int i;
      for (i = 0; i < strLen; i++)
      {
        var c = value[i];
        if (c < 0x0020 || c == '\\' || c == '"' || c == RUBOUT)
        {
          clen = i - last;
          if (!ascii)
          {
            m_writer.Write(value, last, clen);
          }
          else if (clen > 0)
          {
            m_writer.WriteAscii(value, last, clen);
          }
          last = i + 1;
          ascii = true;
          WriteEscapedChar(c, m_writer);
        }
        else if (c <= 0x7f)
        {
          clen++;
        }
        else
        {
          ascii = false;
          clen++;
        }
      }
      clen = i - last;
      if (!ascii)
      {
        m_writer.Write(value, last, clen);
      }
      else if (clen > 0)
      {
        m_writer.WriteAscii(value, last, clen);
      }
      m_writer.WriteAscii('"');
    }

    /// <summary>
    /// Float values are checked here too after widening; the exception message is the value's text,
    /// such as NaN.
    /// </summary>
    internal void AssertFinite(double value)
    {
      if (double.IsInfinity(value) || double.IsNaN(value))
      {
        throw new FormatException(value.ToString());
      }
    }

    public override IOracleJsonGenerator Write(string key, DateTime value)
    {
      WriteKey(key);
      Write(value);
      return this;
    }

    /// <summary>
    /// The value is first converted to UTC (ToUniversalTime treats an Unspecified Kind as local
    /// time), then encoded as an Oracle timestamp, then written as the quoted text of that
    /// timestamp.
    /// </summary>
    public override IOracleJsonGenerator Write(DateTime value)
    {
       DateTime utcValue = value.ToUniversalTime();
       byte[] oracleTsBytes = OsonPrimitiveConversions.ToOracleTimestamp(GetExceptionFactory(), utcValue);
       Write(OsonPrimitiveConversions.TimestampToString(GetExceptionFactory(), oracleTsBytes));
       return this;
    }

      public override IOracleJsonGenerator Write(string key, byte[] value)
    {
      WriteKey(key);
      Write(value);
      return this;
    }

    /// <summary>
    /// Binary is written as a quoted string; WriteId differs only in the flag it passes to the same
    /// conversion.
    /// </summary>
    public override IOracleJsonGenerator Write(byte[] value)
    {
      return Write(Sql.OracleJsonBinary.GetJsonString(value, false));
    }

    public override IOracleJsonGenerator WriteId(byte[] value)
    {
      return Write(Sql.OracleJsonBinary.GetJsonString(value, true));
    }

    private static void Escape(int cp, IJsonOutput writer)
    {
      foreach (var ch in cp.ToString().ToCharArray())
      {
        var val = Convert.ToByte(ch).ToString("X").ToUpper();
        writer.WriteAscii("\\u");
        for (var s = 0; s < 4 - val.Length; s++)
        {
          writer.WriteAscii((byte)'0');
        }
        writer.WriteAscii(val);
      }
    }

      /// <summary>
      /// Year-month periods and TimeSpans are written as quoted strings produced by the interval
      /// types' serializers.
      /// </summary>
      public override IOracleJsonGenerator Write(Period value)
      {
          return Write(Sql.OracleJsonIntervalYM.SerializePeriod(value, GetExceptionFactory()));
      }

      public override IOracleJsonGenerator Write(TimeSpan value)
      {
          return Write(Sql.OracleJsonIntervalDS.SerializeDuration(value, GetExceptionFactory()));
      }
  }

#pragma warning restore CS1591
}
