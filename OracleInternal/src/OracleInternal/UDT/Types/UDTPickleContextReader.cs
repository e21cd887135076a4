/*
 * Defines the cursor used to decode pickled UDT images: a position m_imageOffset within an image
 * of length m_imageLen, abstract primitives for bytes, integers and characters, and shared helpers
 * for the image's variable-length prefixes. A length prefix is one byte when it is 245 or less, a
 * larger first byte announces a following four-byte length, and 0xFF marks a null value. The
 * static flag tests check one bit or compare a whole marker byte. The static factories construct a
 * UDTPickleSegmentsReader. The helpers move the offset past whatever they consume, so calls must
 * follow the image layout in order.
 */
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.I18N;
using OracleInternal.Common;

namespace OracleInternal.UDT.Types
{
  internal abstract class UDTPickleContextReader : UDTPickleContext
  {
    protected int           m_imageLen;
    protected int           m_imageOffset;
    /// <summary>
    /// Set only by SetCollectionUserCode and cleared by Reset.
    /// </summary>
    protected int           m_userCode;

    //
    // Abstract methods
    //

    internal abstract PickleImage Image{get;}

    internal abstract void Initialize(PickleImage image, long offset,long imageLen);

    internal abstract void ReleaseResource();

    internal abstract bool CheckNull();

    internal abstract byte ReadByte();

    internal abstract int ReadInt();

    internal abstract void CopyToBuffer(byte[] destBuf, int destOffset, int length);

    internal abstract long ReadIntInNativeFormat();

    internal abstract int ReadShortInNativeFormat();

    internal abstract char[] ReadChars(Conv conv, int length);

    internal abstract string ConvertToString(OracleConnection conn, 
        Conv conv, int length);

    //
    // Static methods
    //
    internal static UDTPickleContextReader CreateUDTPickleReader()
    {
        // Builds a reader with no segments and length 0, so an image has to be supplied through an
        // Initialize overload before anything is read.
        return CreateUDTPickleReader(null,0);
    }

    internal static UDTPickleContextReader CreateUDTPickleReader(
        List<ArraySegment<byte>> dataSegments, int imageLength)
    {
        return new UDTPickleSegmentsReader( dataSegments,imageLength);
    }

    internal static UDTPickleContextReader CreateUDTPickleReader
    (PickleImage image, int offset, int imageLen)
    {        
       // The image must be a PickleDataSegmentsImage, because the segments reader casts it to that
       // type.
       return new UDTPickleSegmentsReader(image,offset,imageLen);
    }

    internal static bool Is81format(byte flag)
    {
        // True when the high bit 0x80 is set: 0x84 passes, 0x04 does not.
        return ( (flag & (byte)0xFF & (byte)0x80) == (byte)0x80 );
    }

    internal static bool IsCollectionImage_pctx(byte flag)
    {
        return ( (flag & (byte)0xFF & (byte)0x8) != 0 );
    }

    internal static bool IsDegenerateImage_pctx(byte flag)
    {        
        return ( (flag & (byte)0xFF & (byte) 0x10) != 0 );
    }

    internal static bool HasPrefix(byte flag)
    {        
        // Inverted test: true only when bit 0x04 is clear.
        return ( (flag & (byte)0xFF & (byte)0x04) == (byte)0x0 );
    }

    /// <summary>
    /// This test and the two after it compare the whole byte against one marker value instead of
    /// testing a bit.
    /// </summary>
    internal static bool IsAtomicNull(byte flag)
    {
        return ( (flag & (byte)0xFF) == (byte)0xFD );
    }

    internal static bool IsImmediatelyEmbeddedNull(byte flag)
    {
        return ( (flag & (byte)0xFF) == (byte)0xFC );
    }

    internal static bool IsElementNull(byte flag)
    {
        return ( (flag & (byte)0xFF) == (byte)0xFF );
    }

    //
    // Protected constructor cannot instantiate.
    //
    protected UDTPickleContextReader(List<ArraySegment<byte>> 
        dataSegmentsImage, int imageLen)
    {
    }

    /// <summary>
    /// Neither protected constructor stores its arguments; the subclass constructor assigns the
    /// offset, length and image itself.
    /// </summary>
    protected UDTPickleContextReader(PickleImage pickleImage, int imageLen)
    {
    }

    /// <summary>
    /// Offset and AbsoluteOffset expose the same field; the long setter truncates the value to int.
    /// </summary>
    internal long Offset
    {
        get
        {
            return (long)m_imageOffset;
        }
        set
        {
            m_imageOffset = (int)value;
        }
    }

    internal int AbsoluteOffset
    {
        get
        {
            return m_imageOffset;
        }
        set
        {
            m_imageOffset = value;
        }
    }

    /// <summary>
    /// Returns the counters to a freshly created state: offset, length and user code all zero.
    /// </summary>
    internal virtual void Reset()
    {
        m_imageLen = 0;
        m_imageOffset = 0;
        m_userCode = 0;
    }

    internal void Initialize(long offset,long imageLen)
    {
        m_imageOffset = (int)offset;
        m_imageLen    = (int)imageLen;
    }

    /// <summary>
    /// Consumes one byte and accepts version 0 or 1.
    /// </summary>
    internal bool ReadAndCheckVersion()
    {
        return ReadByte() <= (byte)1;
    }

    /// <summary>
    /// A first byte of 10 gives 10, and a first byte of 254 followed by 00 00 01 2C gives 300. Any
    /// first byte from 246 to 254 takes the four-byte path, while 0xFF, the null marker, is
    /// rejected with error -7324, because an int result cannot report null.
    /// </summary>
    internal int ReadLength()
    {        
        int len = ReadByte() & 0xFF;
        if (len > 245)
        {
            if (len == 0xff)
            {
                Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Error | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTPickleContextReader,
                    OracleTraceFuncName.ReadLength,
                    new string[] {
                        "len=" + len + ", Error=" +
                         (-7324).ToString()});
 
                throw new OracleException(
                    -7324,
                    OracleTraceClassName.UDTPickleContextReader.ToString(),
                    OracleTraceFuncName.ReadLength.ToString(),
                    OracleStringResourceManager.GetErrorMesg(
                        50087,
                        new string[] { "(" + (-7324) + ")" +
                                        " " + len }),
                    -1);
            }
            len = ReadInt();
        }
        return len;
    }

    /// <summary>
    /// The first length byte has already been consumed by the caller; only 254 reads the next four
    /// bytes, and every other value, 255 included, is itself returned as the length.
    /// </summary>
    internal int ReadRestOfLength(byte len)
    {
        if ((len & 0xFF) == 254) // Length is in next 4 bytes
            return ReadInt();
        else  // Length is in this byte
            return len & 0xFF ;
    }

    /// <summary>
    /// Advances past the four bytes that follow a 254 prefix; a byte of 245 or less needs no skip,
    /// and 246 to 253 or 255 throw -7324.
    /// </summary>
    internal void SkipRestOfLength(byte len)
    {
        if ( (len & (byte) 0xFF) > 245)
        {
            if ((len & (byte) 0xFF) == 254)
                m_imageOffset += 4;    // Length is in next 4 bytes
            else
            {
                Trace.Write(
                    OracleTraceLevel.Private,
                    OracleTraceTag.Error | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTPickleContextReader,
                    OracleTraceFuncName.SkipRestOfLength,
                    new string[] { "len=" +
                        len + ", Error=" +
                         (-7324).ToString()});

                throw new OracleException(
                    -7324,
                    OracleTraceClassName.UDTPickleContextReader.ToString(),
                    OracleTraceFuncName.SkipRestOfLength.ToString(),
                    OracleStringResourceManager.GetErrorMesg(
                        50087,
                        new string[] { "(" + (-7324) + ")" +
                                        " " + len }),
                    -1);
            }
        }
    }

    /// <summary>
    /// With exclude set, the prefix's own size is subtracted from the result: 5 for an escaped
    /// length (one byte plus four), 1 otherwise, so a byte of 10 gives 9.
    /// </summary>
    internal int ReadLength(bool exclude)
    {        
        int len = ReadByte() & 0xFF;
        if (len > 245)
        {
            len = ReadInt();
            if (exclude)
                len = len - 5;
        }
        else
        {
            if (exclude)
                len--;
        }

        return len;
    }

    /// <summary>
    /// A 0xFF prefix returns null without reading more; a zero length returns an empty array. A
    /// prefix of 3 returns the next three bytes.
    /// </summary>
    internal byte[] ReadDataValue()
    {
        int length = ReadByte() & 0xFF;
        if (length == 0xFF)
            return null;
        if (length > 245)
            length = ReadInt();
        byte[] bytes = new byte[length];
        CopyToBuffer(bytes, 0, length);

        return bytes;
    }

    /// <summary>
    /// Unlike the overload above, a 255 byte is taken as a length of 255, not as null.
    /// </summary>
    internal byte[] ReadDataValue(byte byte1)
    {
        int length = ReadRestOfLength(byte1);
        byte[] bytes = new byte[length];
        
         CopyToBuffer(bytes, 0, length);

        return bytes;
    }

    internal byte[] ReadBytes(int len)
    {
        byte[] bytes = new byte[len];

        CopyToBuffer(bytes, 0, len);

        return bytes;
    }

    /// <summary>
    /// Reuses the caller's buffer when it can hold len bytes and allocates otherwise, so callers
    /// must use the returned array.
    /// </summary>
    internal byte[] ReadBytes(byte[] bytes, int len)
    {
        byte[] bytesInst = bytes;
        if (bytes == null || bytes.Length < len)
            bytesInst = new byte[len];

        CopyToBuffer(bytesInst, 0, len);

        return bytesInst;
    }

    /// <summary>
    /// Zero or negative counts leave the offset unchanged.
    /// </summary>
    internal void SkipBytes(int b)
    {
        if (b > 0)
            m_imageOffset += (b);
    }

    /// <summary>
    /// Moves forward only; an offset at or before the current position is ignored.
    /// </summary>
    internal void SkipTo(long offset)
    {
        if (offset > m_imageOffset)
            m_imageOffset = (int)offset;
    }

    internal void SetCollectionUserCode(int userCode)
    {
        m_userCode = userCode;
    }
  } // UDTPickleContextReader
}
