/*
 * Reads a TDS byte array from a starting index, moving one cursor forward as big-endian values are
 * read or skipped. It reports the cursor both from the array start and relative to the starting
 * index. SkipTo also takes offsets relative to that starting index, so callers can jump to
 * positions recorded inside the TDS.
 */
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;

namespace OracleInternal.UDT.Common
{
  // This reader is only used to parse the TDS information. This reader
  // doesn't read the data described by the TDS info.
  internal class UDTTDSReader
  {
    #region Fields

    byte[] m_tds;
    long m_beginPos;
    long m_pos;
    
    #endregion
   
    #region Constructors and Destructors

    internal UDTTDSReader(byte[] tds, long beginIndex)
    {
      m_tds = tds;
      m_pos = m_beginPos = beginIndex;
    }
    
    #endregion

    #region Properties

    internal byte[] TDS
    {
      get
      {
        return m_tds;
      }
    }

    internal long RelativeOffset
    {
      get
      {
        return m_pos - m_beginPos;
      }
    }

    internal long AbsoluteOffset
    {
      get
      {
        return m_pos;
      }
    }

    #endregion
   
    #region internal methods

    internal void SkipBytes(int number)
    {
      m_pos += number;
    }
    
    /// <summary>
    /// Compares the byte at the cursor with the expected value and throws an OracleException with
    /// code -7302 on mismatch. Because the increment is in finally, the cursor moves past the byte
    /// in both cases.
    /// </summary>
    internal void CheckNextByte(byte value)
    {
      try
      {
        if (value != m_tds[m_pos]) 
        {
          Trace.Write(OracleTraceLevel.Private,
                     OracleTraceTag.Error | OracleTraceTag.UDT,
                     OracleTraceClassName.UDTTDSReader,
                     OracleTraceFuncName.CheckNextByte,
                     string.Format("Expected value={0}, TDS value={1}, Error={2}",
                     value, m_tds[m_pos], (-7302).ToString()));
          throw new OracleException(-7302,
                     OracleTraceClassName.UDTTDSReader.ToString(),
                     OracleTraceFuncName.CheckNextByte.ToString(),
                     OracleStringResourceManager.GetErrorMesg(
                       50087, 
                       new [] { string.Format("({0}) {1}",
                                               -7302,
                                               m_tds[m_pos])}), -1);
        }
      }
      finally
      {
        m_pos++;
      }
    }

    // Read from offset 
    internal byte ReadByte()
    {  
      try
      {
        return m_tds[m_pos];
      }
      finally
      {
        m_pos++;
      }
    }

    // Read 2-byte unsigned integer and advance the offset
    internal int ReadUB2()
    {
      // Big-endian: bytes 0x01 0x02 give 258. The cursor advances by 2 even if the read throws.
      try
      {
        return ((m_tds[m_pos] & 0xff) << 8) + ((m_tds[m_pos+1]) & 0xff);
      }
      finally
      {
        m_pos += 2;
      }
    }


    // Read 4-byte integer and advance the offset
    internal long ReadLong()
    {
      try
      {
        // Also big-endian: bytes 00 00 01 00 give 256, and the cursor advances by 4 in finally.
        return (((m_tds[m_pos] & 0xff) * 256 +
          ((m_tds[m_pos + 1]) & 0xff)) * 256 +
          (m_tds[m_pos + 2] & 0xff)) * 256 + (m_tds[m_pos + 3] & 0xff);
      }
      finally
      {
        m_pos = m_pos + 4;
      }
    }

    internal void SkipTo(long offset)
    {
      // The offset is relative to the starting index: with beginIndex 10, SkipTo(5) puts the
      // cursor at absolute position 15.
      m_pos = m_beginPos + (int)offset;
    }
    
    #endregion
    
  }
}
