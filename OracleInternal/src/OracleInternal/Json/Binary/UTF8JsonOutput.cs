/*
 * Buffers JSON output in a 4096-byte array and writes it to a stream through a BinaryWriter,
 * encoding non-ASCII text as UTF-8. The WriteAscii overloads copy one byte per character. The
 * Write overloads encode chunks sized so that the worst case of four bytes per character fits.
 * EnsureCapacity flushes whenever the free space is smaller than the request. Flush must run,
 * directly or through Close, for the last buffered bytes to reach the stream.
 */
using OracleInternal.Json.Common;
using System;
using System.IO;
using System.Text;

namespace OracleInternal.Json.Binary
{
  internal sealed class UTF8JsonOutput : IJsonOutput
  {
    internal UTF8JsonOutput(Stream stream)
    {
      m_outWriter = new BinaryWriter(stream, Encoding.UTF8);
    }

    /// <summary>
    /// Close releases the buffers, so any write after it fails.
    /// </summary>
    public void Close()
    {
      Flush();
      m_outWriter.Close();
      m_buffer = null;
      m_cbuffer = null;
    }

    public void Flush()
    {
      if (m_pos > 0)
      {
        m_outWriter.Write(m_buffer, 0, m_pos);
        m_pos = 0;
      }
    }

    /// <summary>
    /// Returns how many units fit now, flushing first when the free space is below count; the
    /// result can still be less than count, so callers loop. With 4000 bytes used and count 200,
    /// only 96 bytes are free, so the buffer is flushed and 200 is returned.
    /// </summary>
    private int EnsureCapacity(int count)
    {
      int bufLen = m_buffer.Length - m_pos;
      if (bufLen < count)
      {
        Flush();
        bufLen = m_buffer.Length;
      }
      return Math.Min(bufLen, count);
    }

    public void WriteAscii(char[] value)
    {
      var remaining = value.Length;
      var index = 0;
      while (remaining > 0)
      {
        var len = EnsureCapacity(remaining);
        for (int i = 0; i < len; i++)
          m_buffer[m_pos++] = (byte)value[index++];
        remaining -= len;
      }
    }

    /// <summary>
    /// Each char is cast to a byte, so callers pass only ASCII.
    /// </summary>
    public void WriteAscii(char[] value, int pos, int count)
    {
      while (count > 0)
      {
        var len = EnsureCapacity(count);
        for (int i = 0; i < len; i++)
          m_buffer[m_pos++] = (byte)value[pos++];
        count -= len;
      }
    }

    public void WriteAscii(char value)
    {
      WriteAscii((byte)value);
    }

    public void WriteAscii(byte[] value, int pos, int count)
    {
      while (count > 0)
      {
        var len = EnsureCapacity(count);
        Array.Copy(value, pos, m_buffer, m_pos, len);
        m_pos += len;
        count -= len;
        pos += len;
      }
    }

    public void WriteAscii(byte value)
    {
      EnsureCapacity(1);
      m_buffer[m_pos++] = value;
    }

    public void WriteAscii(string value)
    {
      WriteAscii(value, 0, value.Length);
    }

    public void WriteAscii(string value, int pos, int count)
    {
      while (count > 0)
      {
        var len = EnsureCapacity(count);
        for (int i = 0; i < len; i++)
          m_buffer[m_pos++] = (byte)value[pos++];
        count -= len;
      }
    }

    public void Write(char c)
    {
      if (c <= 0x007f)
      {
        WriteAscii((byte)c);
      }
      else
      {
        EnsureCapacity(4);
        m_cbuffer[0] = c;
        m_pos += Encoding.UTF8.GetBytes(m_cbuffer, 0, 1, m_buffer, m_pos);
      }
    }

    /// <summary>
    /// Asks for four bytes per character and divides back, so a chunk always fits the buffer. For
    /// 2000 characters into an empty buffer this gives 4096 / 4 = 1024 characters per pass. A high
    /// surrogate at the end of a chunk is left for the next pass so it is encoded together with its
    /// pair.
    /// </summary>
    public void Write(char[] value, int pos, int count)
    {
      while (count > 0)
      {
        var len = EnsureCapacity(count * 4);
        len = len / 4;
        if (len < count)
        {
          var lastchar = value[pos + len - 1];
          if (lastchar >= MIN_HIGH_SURROGATE && lastchar <= MAX_HIGH_SURROGATE)
          {
            len--;
          }
        }
        m_pos += Encoding.UTF8.GetBytes(value, pos, len, m_buffer, m_pos);
        count -= len;
        pos += len;
      }
    }

    public void Write(string value)
    {
      Write(value, 0, value.Length);
    }

    /// <summary>
    /// Same chunking as the char[] overload, reading from a string.
    /// </summary>
    public void Write(string value, int pos, int count)
    {
      while (count > 0)
      {
        var len = EnsureCapacity(count * 4);
        len = len / 4;
        if (len < count)
        {
          var lastchar = value[pos + len - 1];
          if (lastchar >= MIN_HIGH_SURROGATE && lastchar <= MAX_HIGH_SURROGATE)
          {
            len--;
          }
        }
        m_pos += Encoding.UTF8.GetBytes(value, pos, len, m_buffer, m_pos);
        count -= len;
        pos += len;
      }
    }

    /// <summary>
    /// Encodes both halves together so the four-byte UTF-8 form is produced; EnsureCapacity(4)
    /// keeps it within one buffer.
    /// </summary>
    public void WriteSurrogates(char c1, char c2)
    {
      EnsureCapacity(4);
      m_cbuffer[0] = c1;
      m_cbuffer[1] = c2;
      m_pos += Encoding.UTF8.GetBytes(m_cbuffer, 0, 2, m_buffer, m_pos);
    }

    /// <summary>
    /// Buffered bytes are flushed first so these already-encoded bytes follow them in order; they
    /// bypass the buffer.
    /// </summary>
    public void Utf8(byte[] array, int offset, int len)
    {
      // Flush the output buffer to get the pass the following bytes.
      Flush();
      m_outWriter.Write(array, offset, len);
    }

    public bool Utf8()
    {
      return true;
    }
    internal const char MIN_HIGH_SURROGATE = '\uD800';
    internal const char MAX_HIGH_SURROGATE = '\uDBFF';
    private BinaryWriter m_outWriter;
    private byte[] m_buffer = new byte[4096];
    private int m_pos = 0;
    /// <summary>
    /// Scratch space for one char or one surrogate pair outside the chunked paths.
    /// </summary>
    private char[] m_cbuffer = new char[2];
  }
}
