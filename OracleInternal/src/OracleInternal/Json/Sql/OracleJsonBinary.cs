/*
 * Holds a byte array as a JSON binary value and renders it as hexadecimal text, two digits per
 * byte. The flag set at construction picks lowercase digits for ID values and uppercase otherwise.
 * ToJsonString wraps that hex text as a JSON string through the serializer.
 */
using System;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;

namespace OracleInternal.Json.Sql
{
  internal class OracleJsonBinary : OracleJsonValue
  {
    private byte[] m_bytes;
    private bool m_isId;

    /// <summary>
    /// The array reference is stored as given, so later changes by the caller show through GetBytes
    /// and the hex text.
    /// </summary>
    internal OracleJsonBinary(byte[] bytes, bool isId)
    {
      m_bytes = bytes;
      m_isId = isId;
    }

    /// <summary>
    /// Returns OracleJsonType.BINARY
    /// </summary>
    public override OracleJsonType GetOracleJsonType()
    {
      return OracleJsonType.BINARY;
    }

    internal bool IsId()
    {
      return m_isId;
    }

    // not supported in public api
    /// <summary>
    /// Converts the target json binary value into json string
    /// </summary>
    /// <returns>string</returns>
    public override String ToJsonString()
    {
      return OracleJsonSerializer.SerializeString(GetJsonString());
    }

    /// <summary>
    /// Returns the held bytes
    /// </summary>
    /// <returns></returns>
    internal byte[] GetBytes()
    {
      return m_bytes;
    }

    internal string GetJsonString()
    {
      return GetJsonString(m_bytes, m_isId);
    }

    internal static string GetJsonString(byte[] bytes, bool isId)
    {
      return new string(SerializeBinary(bytes, isId ? HEX_LOWER : HEX_UPPER));
    }

    /// <summary>
    /// Writes the high nibble, then the low nibble, of each byte: 0x3F gives "3F" with HEX_UPPER or
    /// "3f" with HEX_LOWER, and an empty array gives an empty string.
    /// </summary>
    private static char[] SerializeBinary(byte[] bytes, char[] hex)
    {
      char[] chars = new char[bytes.Length * 2];
      int b = 0;
      int si = 0;
      while (b < bytes.Length)
      {
        byte c = bytes[b++];
        chars[si++] = hex[(c >> 4) & 0xF];
        chars[si++] = hex[(c & 0xF)];
      }
      return chars;
    }

    protected static char[] HEX_UPPER = "0123456789ABCDEF".ToCharArray();
    protected static char[] HEX_LOWER = "0123456789abcdef".ToCharArray();
  }
}
