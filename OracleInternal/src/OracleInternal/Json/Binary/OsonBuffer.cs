using System;
using System.Text;
using System.IO;

using OracleInternal.Json.Common;
using OracleInternal.Json.Sql;

namespace OracleInternal.Json.Binary
{
  /// <summary>
  /// Cursor-based reader over a byte array that decodes multi-byte integers as big-endian
  /// regardless of host byte order.
  /// </summary>
  internal sealed class ByteBuffer
  {
    private int m_pos;
    private int m_bufferLen;

    private byte[] m_buffer;

    /// <summary>
    /// Scratch arrays reused by every call, so one instance must not be read from two threads at
    /// once.
    /// </summary>
    private byte[] m_bytesForInt;
    private byte[] m_bytesForShort;

    internal static ByteBuffer Wrap(byte[] buffer)
    {
      return new ByteBuffer(buffer);
    }

    internal ByteBuffer(byte[] buffer)
    {
      this.m_buffer = buffer;
      this.m_bufferLen = m_buffer.Length;

      m_bytesForInt = new byte[4];
      m_bytesForShort = new byte[2];
    }

    /// <summary>
    /// Relative read: decodes at the cursor and then advances it by 4.
    /// </summary>
    internal int GetInt()
    {
      int result = GetInt(m_pos);
      m_pos += 4;
      return result;
    }

    internal int GetInt(int pos)
    {
      // Explicit bound check so a truncated buffer fails before any byte is read.
      if (pos + 4 > m_bufferLen)
      {
        throw new IndexOutOfRangeException();
      }
      // The stored bytes are big-endian; on little-endian hosts they are copied in reverse so
      // BitConverter sees host order. For bytes 00 00 01 02 the result is 258.
      if (BitConverter.IsLittleEndian)
      {
        int dstIdx = 0;
        for (int i = m_bytesForInt.Length - 1; i >= 0; i--)
        {
          m_bytesForInt[dstIdx] = m_buffer[pos + i];
          dstIdx++;
        }
        return BitConverter.ToInt32(m_bytesForInt, 0);
      }
      else
        return BitConverter.ToInt32(m_buffer, pos);
    }

    internal int Position() {
      return m_pos;
    }

    internal int Position(int pos) {
      m_pos = pos;
      return m_pos;
    }

    internal int Remaining()
    {
      // Measured from the array length, the same value Limit returns.
      return m_buffer.Length - m_pos;
    }

    internal int Limit()
    {
      return m_bufferLen;
    }

    internal byte Get()
    {
      // Reads at the cursor then advances by one; no explicit bound check, so running off the end
      // throws from the array access.
      return m_buffer[m_pos++];
    }

    internal byte Get(int pos)
    {
      return m_buffer[pos];
    }

    internal short GetShort()
    {
      short result = GetShort(m_pos);
      m_pos += 2;
      return result;
    }

    /// <summary>
    /// Same big-endian decoding as GetInt, for two bytes: 01 02 gives 258.
    /// </summary>
    internal short GetShort(int pos)
    {
      if (pos + 2 > m_bufferLen)
      {
        throw new IndexOutOfRangeException();
      }
      if (BitConverter.IsLittleEndian)
      {
        System.Array.Copy(m_buffer, pos, m_bytesForShort, 0, 2);
        System.Array.Reverse(m_bytesForShort);
        return BitConverter.ToInt16(m_bytesForShort, 0);
      }
      else
        return BitConverter.ToInt16(m_buffer, pos);
    }

    /// <summary>
    /// Exposes the backing array itself, not a copy; callers index it with absolute positions.
    /// </summary>
    internal byte[] Array()
    {
      return m_buffer;
    }

    /// <summary>
    /// Copies dst.Length bytes from the cursor but does not advance it.
    /// </summary>
    internal ByteBuffer Get(byte[] dst)
    {
      System.Array.Copy(m_buffer, m_pos, dst, 0, dst.Length);
      return this;
    }
  }

  /// <summary>
  /// Typed view of the encoded buffer offering unsigned reads, string decoding and key searches.
  /// </summary>
  internal sealed class OsonBuffer
  {

    internal ByteBuffer m_buffer;
    internal char[] m_charBuffer;

    internal OsonBuffer(ByteBuffer buffer)
    {
      m_buffer = buffer;
    }

    internal OsonBuffer(MemoryStream buffer)
    {
      // Copies the stream's contents into a fresh array so later writes to the stream are not
      // seen.
      m_buffer = ByteBuffer.Wrap(buffer.ToArray());
    }

    internal int GetInt()
    {
      return m_buffer.GetInt();
    }

    internal ByteBuffer Buffer()
    {
      return m_buffer;
    }

    internal int Position()
    {
      return m_buffer.Position();
    }

    internal void Position(int pos)
    {
      m_buffer.Position(pos);
    }

    internal int GetUB1()
    {
      // Masks to 0..255 so bytes above 0x7F do not come back negative.
      return 0xff & m_buffer.Get();
    }

    internal int GetUB1(int i)
    {
      return 0xff & m_buffer.Get(i);
    }

    internal int GetUB2()
    {
      // Masks the signed short so 0xFFFF reads as 65535, not -1.
      return 0xffff & m_buffer.GetShort();
    }

    internal short GetShort(int i)
    {
      return m_buffer.GetShort(i);
    }

    internal int GetUB2(int i)
    {
      return 0xffff & m_buffer.GetShort(i);
    }

    /// <summary>
    /// Decodes len bytes at the cursor into a reused char buffer and advances the cursor by len;
    /// charArrLen reports how many chars are valid, since the buffer may be longer.
    /// </summary>
    internal char[] ReadString(int len, out int charArrLen)
    {
      byte[] byteArr = m_buffer.Array();
      charArrLen = len;
      // The buffer is grown only, never shrunk; UTF-8 never yields more chars than bytes, so len
      // chars always suffice.
      if (m_charBuffer == null || m_charBuffer.Length < len)
        m_charBuffer = new char[len];
      int curPos = m_buffer.Position();
      for (int pos = 0; pos < len; pos++)
      {
        byte b = byteArr[pos + curPos];
        // A byte with the high bit set starts a multi-byte UTF-8 sequence, so the fast
        // byte-to-char copy stops and the whole span is decoded again from the start.
        if ((sbyte)b < 0)
        {
          charArrLen = Encoding.UTF8.GetChars(byteArr, curPos, len, m_charBuffer, 0);
          m_buffer.Position(curPos + len);
          return m_charBuffer;
        }
        else
        {
          // Bytes below 0x80 are ASCII and map straight to the same char.
          m_charBuffer[pos] = (char)b;
        }
      }
      // All bytes were ASCII, so the char count equals len.
      m_buffer.Position(curPos + len);
      return m_charBuffer;
    }

    /// <summary>
    /// Reads a 4-byte length or offset as a signed int; values of 2^31 or more come back negative
    /// and are rejected as overflow.
    /// </summary>
    internal int GetUB4int()
    {
      int result = m_buffer.GetInt();
      if (result < 0)
      {
        throw OracleJsonExceptions.OVERFLOW.Create(null, result);
      }
      return result;
    }

    internal int GetUB4int(int i)
    {
      int result = m_buffer.GetInt(i);
      if (result < 0)
      {
        throw OracleJsonExceptions.OVERFLOW.Create(null, result);
      }
      return result;
    }

    internal int GetInt(int i)
    {
      return m_buffer.GetInt(i);
    }

    internal void Get(byte[] bytes)
    {
      m_buffer.Get(bytes);
    }

    internal double ReadDtyDouble()
    {
      byte[] bytes = new byte[8];
      //data is already in big endian format; using this is helpful in VERSION2 encoding of doubles.
      m_buffer.Get(bytes);
      // Eight bytes are read without moving the cursor; the caller must advance it.
      return OsonPrimitiveConversions.CanonicalFormatBytesToDouble(bytes);
    }

    internal float ReadDtyFloat()
    {
      byte[] bytes = new byte[4];
      //data is already in big endian format; using this is helpful in VERSION2 encoding of doubles.
      m_buffer.Get(bytes);
      // Four bytes, same as above: the cursor is left where it was.
      return OsonPrimitiveConversions.CanonicalFormatBytesToFloat(bytes);
    }

    /// <summary>
    /// Returns the index within the sorted byte array at fromPos whose value equals test, or -1;
    /// the entries must be in ascending order.
    /// </summary>
    internal int BinarySearchUb1(int fromPos, int count, int test)
    {
      int lo = 0;
      int hi = count - 1;

      byte[] buff = m_buffer.Array();
      while (lo <= hi)
      {
        // With count 0, hi is -1 and the loop never runs, giving -1.
        int mid = (lo + hi) >> 1;
        int value = buff[fromPos + mid] & 0xff;
        if (value < test)
        {
          lo = mid + 1;
        }
        else if (value > test)
        {
          hi = mid - 1;
        }
        else
        {
          return mid;
        }
      }
      return -1;
    }

    internal int BinarySearchUb2(int fromPos, int count, int test)
    {
      int lo = 0;
      int hi = count - 1;

      while (lo <= hi)
      {
        int mid = (lo + hi) >> 1;
        // Entries are 2 bytes wide, so entry mid starts at fromPos + mid*2.
        int value = GetUB2(fromPos + mid * 2);
        if (value < test)
        {
          lo = mid + 1;
        }
        else if (value > test)
        {
          hi = mid - 1;
        }
        else
        {
          return mid;
        }
      }
      return -1;
    }

    internal int BinarySearchUb4(int fromPos, int count, int test)
    {
      int lo = 0;
      int hi = count - 1;

      while (lo <= hi)
      {
        int mid = (lo + hi) >> 1;
        // Entries are 4 bytes wide; an entry of 2^31 or more throws as overflow.
        int value = GetUB4int(fromPos + mid * 4);
        if (value < test)
        {
          lo = mid + 1;
        }
        else if (value > test)
        {
          hi = mid - 1;
        }
        else
        {
          return mid;
        }
      }
      return -1;
    }

    /// <summary>
    /// Unsorted-safe counterpart of the binary search; returns the entry index, not the byte
    /// offset.
    /// </summary>
    internal int LinearSearchUb1(int fromPos, int count, int test)
    {
      int end = fromPos + count;
      for (int i = fromPos; i < end; i++)
      {
        if (GetUB1(i) == test)
        {
          return i - fromPos;
        }
      }
      return -1;
    }

    internal int LinearSearchUb2(int fromPos, int count, int test)
    {
      int end = fromPos + count * 2;
      for (int i = fromPos; i < end; i += 2)
      {
        if (GetUB2(i) == test)
        {
          // Turns the byte distance into an entry index: a match 6 bytes in is entry 3.
          return (i - fromPos) / 2;
        }
      }
      return -1;
    }

    internal int LinearSearchUb4(int fromPos, int count, int test)
    {
      int end = fromPos + count * 4;
      for (int i = fromPos; i < end; i += 4)
      {
        if (GetUB4int(i) == test)
        {
          return (i - fromPos) / 4;
        }
      }
      return -1;
    }
  }

  internal sealed class OsonConstants
  {

    /// <summary>
    /// First three header bytes; MAGIC holds the same bytes shifted into the top of a uint with the
    /// low byte left for the version.
    /// </summary>
    internal sbyte[] MAGIC_BYTES = { unchecked((sbyte)0xFF), (sbyte)0x4A, (sbyte)0x5A };

    /* OSON Magic & version number */
    internal const uint MAGIC = 0xFF4A5A00;
    /// <summary>
    /// Version sits in the low byte: MAGIC + 1 is 0xFF4A5A01.
    /// </summary>
    internal const uint MAGIC_VERSION1 = MAGIC + 1;
    internal const uint MAGIC_VERSION3 = MAGIC + 3;

    internal static int MAX_SMALL_KEY_LENGTH = 255;
    internal static int MAX_BIG_KEY_LENGTH = 65535;


    /* Sizes of various things */
    /* distinct Field names within the document can be 4K Distinct,
       and still get a one byte fieldId
    */
    internal const int JZNOCT3_FLDNM2_SZ_UB2 = 0x0100;


    /*
     * Bits in the parameters list to upjzn_mem_2_siblecalc
     */
    /* leaf node offsets are computed relative to start of leaf segment */
    internal const int JZNOCT2_REL_OFFSET = 0x01;
    /* Leaf segment is immediately after the Tree Segment */
    internal const int JZNOCT2_INLINE_LEAF = 0x02;
    /* siblings stored in Parent's ParentOrNxtNd, no extra tree space */
    /* tiny arrays/objs get zero leftover tree segment */
    /* Leaf segment is immediately after the Tree Segment */
    /* use len encoded in opcode byte */
    internal const int JZNOCT2_SLEN_IN_PCODE = 0x04;
    /* total distinct fieldName space is 4-billgion */
    internal const int JZNOCT2_TOT_DISFNM_UB4 = 0x08;
    /* highly compressed encoding of JSON_TYP_BIN_REP_OBJ, 6- or 3- bytes of
     * Node overhead, 1-byte leftover */
    internal const int JZNOCT2_SHR_SIMP_NODES = 0x20;
    /* highly compressed encoding of JSON_TYP_BIN_REP_OBJ, 11 bytes of
     * Node overhead, 50% savings in leftover */
    internal const int JZNOCT2_SHR_NODES = 0x40;
    /* exactly one scalar at the root, don't create the container node */
    internal const int JZNOCT2_J_SCALAR = 0x10;

    /*
     * Bits in the hdrflags field of upjzn_mem2_nodBlk struct
     */

    /* Field Ids are UB1, field names 64 bytes or less,n upto 4K Distinct names
     * Field Ids are UB2, field names any size,      any # Distinct names
     * JZNOCT_HID_USEUB1 might not work with LNX_2G_MODE, due to max memory constraint
     * so we turn it off with that build option.
     */
    internal const int JZNOCT_HID_USEUB1 = 0x0100;
    internal const int JZNOCT_HID_USEUB2 = 0x0200;
    internal const int JZNOCT_TOT_DISFNM_UB2 = 0x0400;
    internal const int JZNOCT_FLDNM_SZ_UB4 = 0x0800;
    internal const int JZNOCT_TREE_SZ_UB4 = 0x1000;
    internal const int JZNOCT_TINY_NODE_STAT = 0x2000;

    /* do not sort the fieldIds within objects, use the natural document order */
    /* By default we use the traditional method, but a sort is more expensive for
     * the writer. But, the reader still assumes a sorted order to performa a
     * binary search.  We therefore ALWAYS write the fieldIds in ascending order,
     * this flag is simply an optimization for the writer which promises to
     * write the fieldId array in ascending order */
    internal const int JZNOCT_FID_NO_SORT = 0x8000;


    /* JZNOCTUPDHDR_OVFLW_SEG_UB2 is only valid if JZNOCT_UPD2_FWA is also on */
    internal const int JZNOCTUPDHDR_OVFLW_SEG_UB2 = 0x0100;

    /* OSON Opcodes */

    /* OPCODE OFFSET BITS */
    internal const int OPCODE_OFFSET_SIZE_BIT = 0x20; /* limit lower 5 bits to offset bit */
    /* OPCODE CHILD Nosort, Size */
    internal const int OPCODE_CHILD_SIZE_BITS = 0x18;
    internal const int OPCODE_CHILD_NO_SORT_BIT = 0x04;


    /* Container Node Opcodes */
    internal const int JZNOCT_OBJECT_TYP = 0x80; // 10.. .... byte is a container node
    internal const int JZNOCT_ARRAY_TYP = 0xc0; // 11.. .... byte is a container node

    /* Leaf Node Opcodes */
    internal const int JZNOCT_JNULL_C = 0x30; // json null
    internal const int JZNOCT_JBOOLT_C = 0x31; // json true
    internal const int JZNOCT_JBOOLF_C = 0x32; // json false
    internal const int JZNOCT_JSUB1L_C = 0x33; // json short number or short string; sublen UB1

    internal const int JZNOCT_JORA_DTYNUM_C = 0x34; // ora Number, followed by UB1 sublen
    internal const int JZNOCT_JORA_DTYNUM_DEC_C = 0x74; // ora Number, UB2 sublen, decimal encoding
    internal const int JZNOCT_JDTYSTAMPTZ_C = 0x7c; // timestamp with timezone
    internal const int JZNOCT_JDTYSTAMP7_C = 0x7d; // timestamp with timezone
    internal const int JZNOCT_JDTYGENID_C = 0x7e; // variable-length embedded object identifier

    internal const int JZNOCT_JDTYFLT_C = 0x7f; // 5 byte JDTyflt Leaf node


    internal const int JZNOCT_JSNUM_C = 0x35; // json schema number
    internal const int JZNOCT_JDTYDB_C = 0x36; // 8 byte JDTyDB(double) Leaf node
    internal const int JZNOCT_JSUB2L_C = 0x37; // json UB2 len string
    internal const int JZNOCT_JSUB4L_C = 0x38; // json UB4 len string
    internal const int JZNOCT_JDTYSTAMP_C = 0x39; // 11 bytes timestamp
    internal const int JZNOCT_JBINUB2L_C = 0x3a; // Octet string type -raw bytes --UB2 len
    internal const int JZNOCT_JBINUB4L_C = 0x3b; // Octet string type -raw bytes --UB4 len
    internal const int JZNOCT_JDTYDATE_C = 0x3c; // 7 bytes
    internal const int JZNOCT_JDTYYM_C = 0x3d; // 5 bytes
    internal const int JZNOCT_JDTYDS_C = 0x3e; // 11 bytes DaySecond Interval

    /* Extension message with sub-types*/
    internal const int JZNOCT_JEXT = 0x7b; // vendor type extended type
    internal const int JZNOCT_JEXT_JVECTOR = 0x01; // jznchead_t vector with elements

    /* JZN Update Flags */
    internal const int JZNOCT_UPD_OVFLW = 0x75; // extra space for inplace updates
    internal const int JZNOCT_UPD2_FWA = 0x76; // UB2 FWA links for bud Ids
    internal const int JZNOCT_UPD4_FWA = 0x77; // UB4 FWA links for long Ids
    internal const int JZNOCT_UPD_XSZ_RES = 0x78; // jznoc_xszupdhdr_t

    /* JZN Encoding Offset Bitmask */
    internal const int JZNOCT_UPD_OBJ_REF_BITMASK = 0x83; // Leaf Node jznteubit_t
    internal const int JZNOCT_UPD_UB4_FWA_SZ = 0x05;

    /* Limit constants */
    internal const int UB1_MAXSZ = 0x100;
    internal const int UB2_MAXSZ = 0x010000;
    /// <summary>
    /// Field-id counts above this value are searched with binary search, smaller ones scanned
    /// linearly.
    /// </summary>
    internal const int JZNOCT_BIN_SRCH_TRIG_LIMIT = 0x0a;

    internal static bool IsSB4(int op)
    {
      // The top five bits select the type, so the low three bits carry data with the opcode.
      return (op & 0xf8) == MASK_SB4;
    }

    internal static bool IsSB8(int op)
    {
      // Only the top four bits select the type; the low four are free.
      return (op & 0xf0) == MASK_SB8;
    }

    internal static bool IsOraNum16(int op)
    {
      return (op & 0xf0) == MASK_ORANUM_16;
    }

    internal static bool IsDec_16(int op)
    {
      return (op & 0xf0) == MASK_DEC_16;
    }

    internal const int JZNOCT_STR_OK_5BITS = 0x1f; // 5bit string size
    internal const int JZNOCT_ORANUM_OK_4BITS = 0x08; // 4bit Num size

    /* Miscellaneous Constants: */
    internal static int MASK_SB4 = 0x40;
    internal static int MASK_SB8 = 0x50;
    internal static int MASK_ORANUM_16 = 0x20;
    internal static int MASK_DEC_16 = 0x60;
    internal const int JZNOCT_OBJ_FID_REFERRED = 0x02; // Fid.. is referred by simple update obj
  }

  /// <summary>
  /// Bundles the buffer, its parsed header and the factories that views over one document share.
  /// </summary>
  internal class OsonContext
  {
    internal OsonBuffer m_osonBuffer;
    internal OsonHeader m_osonHeader;
    internal OracleOsonValueFactory m_valueFactory;
    internal IExceptionFactory m_exceptionFactory;

    internal OsonContext(OsonBuffer buffer, OsonHeader header, OracleOsonValueFactory valueFactory, IExceptionFactory exceptionFactory)
    {
      this.m_osonBuffer = buffer;
      this.m_osonHeader = header;
      this.m_exceptionFactory = exceptionFactory;
      this.m_valueFactory = valueFactory;
    }

    internal OsonContext(OsonBuffer buffer, OsonHeader header) : this(buffer, header, OracleOsonValueFactory.INSTANCE, OracleJsonExceptions.ORACLE_FACTORY)
    {
    }

    /// <summary>
    /// Parses the header from the buffer, which reads from the buffer's current position.
    /// </summary>
    internal OsonContext(OsonBuffer buffer) : this(buffer, new OsonHeader(buffer, OracleJsonExceptions.ORACLE_FACTORY))
    {
    }

    /// <summary>
    /// Shares the buffer and header but falls back to the default value and exception factories,
    /// not those of other.
    /// </summary>
    internal OsonContext(OsonContext other) : this(other.m_osonBuffer, other.m_osonHeader)
    {

    }

    internal OsonHeader GetHeader()
    {
      return m_osonHeader;
    }

    internal OracleOsonValueFactory GetFactory()
    {
      return m_valueFactory;
    }

    internal IExceptionFactory GetExceptionFactory()
    {
      return m_exceptionFactory;
    }
  }
}
