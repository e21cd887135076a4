namespace OracleInternal.UDT.Types
{
    using System;
    using OracleInternal.Common;
    using OracleInternal.Network;

    using System.IO;

    internal abstract class UDTPickleContext
    {
        // When the length byte is KOPI20_LN_ELNL (255),
        // it indicates an atomic NULL
        internal const Int16 KOPI20_LN_ELNL = 0xFF;

        // Long length are represented as a byte with the following
        // value followed by 4 bytes containing the length in that order
        internal const Int16 KOPI20_LN_5BLN = 0xFE;

        // Null Atomic value for only 2 lengths 1 below and 1 above torch's range
        // length greater than 245 (0xF5) but don't require 5 byte lengths
        internal const Int16 KOPI20_LN_ATMN = 0xFD;

        // Null Immediately Embedded valuse which has a next byte (adtno to identify
        // what type of null)
        internal const Int16 KOPI20_LN_IEMN = 0xFC;

        /// <summary>
        /// The largest length that fits in one byte; 0xFC to 0xFF are markers, and any larger
        /// length takes the 5-byte form.
        /// </summary>
        internal const Int16 KOPI20_LN_MAXV = 0xF5;

        // Image Format Flags

        // Values to set in Image Format Flags Byte
        // IS81:  1000 0000       +---- 'ADT' is in 8.1 format  (No longer valid)
        // CMSB:  0100 0000       +---- ADT is body-complete
        // CLSB:  0010 0000       +---- ADT is complete
        // DEGN:  0001 0000       +---- 'degenerate' ADT using PLSQL types
        // COLL:  0000 1000       +---- collection pickled image
        // NOPS:  0000 0100       +---- type is NOT pickleable in INSTANTIABLE format
        // ANY:   0000 0010       +---- self-described data
        // NONL:  0000 0001       +---- no atomic null 
        internal const Int16 KOPI20_IF_IS81 = 0x80;
        internal const Int16 KOPI20_IF_CMSB = 0x40;
        internal const Int16 KOPI20_IF_CLSB = 0x20;
        internal const Int16 KOPI20_IF_DEGN = 0x10;
        internal const Int16 KOPI20_IF_COLL = 0x08;
        internal const Int16 KOPI20_IF_NOPS = 0x04;
        internal const Int16 KOPI20_IF_ANY = 0x02;
        internal const Int16 KOPI20_IF_NONL = 0x01;

        // When using the INLINE format flags, 3rd and 4th bit  of the 8th byte
        // is set.
        internal const Int16 KOPI20_CF_CMSB = 0x40;
        internal const Int16 KOPI20_CF_CLSB = 0x20;

        // indicates the collection pickled information is an index-by table
        internal const Int16 KOPI20_CF_INDX = 0x10;

        internal const Int16 KOPI20_CF_NOLN = 0x08;

        // Version of Image Format <- always 0x01
        internal const Int16 KOPI20_VERSION = 0x01;

        // Collection Types
        internal const byte KOPU_UPT_INDEX_TBL = 0x01;
        internal const byte KOPU_UPT_NEST_TBL = 0x02;
        internal const byte KOPU_UPT_VARRAY = 0x03;
        internal const byte KOPU_UPT_ASSOC_ARRAY = 0x04;
        
        // Inline collection marker
        internal const byte KOPUP_INLINE_COLL = 1;
        internal const byte KOPUP_TYPEINFO_NONE = 0;
        internal const byte KOPUP_TYPEINFO_TOID = 4;
        internal const byte KOPUP_TYPEINFO_TOBJN = 8;
        internal const byte KOPUP_TYPEINFO_TDS = 12;
        internal const byte KOPUP_VSN_PRESENT = 16;

        /// <summary>
        /// Only bit 0 of the prefix flag is tested; the other prefix bits do not affect the result.
        /// </summary>
        internal static bool IsInLineImage(int prefixFlag)
        {
            return ((prefixFlag & KOPUP_INLINE_COLL) == KOPUP_INLINE_COLL) ? true : false;
        }
    }  // class UDTPickleContext

    internal class UDTPickleContextStream : MemoryStream
    {
        internal UDTPickleContextStream() : base() { }

        internal long Offset
        {
            get
            {
                return Position;
            }
        }

        internal int WriteUB1(byte byte1)
        {
            WriteByte(byte1);
            return 1;
        }

        /// <summary>
        /// Patches bytes already written, within the stream's backing buffer; the length checks
        /// also catch int overflow of off + len.
        /// </summary>
        internal void Overwrite(int beginOff, byte[] b, int off, int len)
        {
            if (off < 0 || off > b.Length || len < 0 ||
                off + len > b.Length || off + len < 0 || beginOff + len > GetBuffer().Length)
            {
                throw new IndexOutOfRangeException();
            }
            else if (len == 0)
            {
                return;
            }

            byte[] buf = GetBuffer();
            for (int i = 0; i < len; ++i)
            {
                buf[beginOff + i] = b[off + i];
            }
        }

        internal void Write(byte[] val)
        {
            base.Write(val, 0, val.Length);
        }
    }   // class UDTPickleContextStream

    internal sealed class UDTPickleContextWriter : UDTPickleContext
    {
        // output stream
        UDTPickleContextStream m_outStream;

        // a buffer to avoid more allocations
        byte[] m_byteBuffer;

        internal UDTPickleContextWriter()
        {
            // preallocated buffer
            m_byteBuffer = new byte[5];

            m_outStream = new UDTPickleContextStream();
        }   // UDTPickleContextWriter ctor

        internal long Offset
        {
            get
            {
                return m_outStream.Offset;
            }
        }

        /// <summary>
        /// Encodes 0xFE and then the length big-endian. Example: 300 (0x12C) gives FE 00 00 01 2C.
        /// </summary>
        internal int Set5bLengthBytes_pctx(int len)
        {
            m_byteBuffer[0] = (byte)KOPI20_LN_5BLN;
            m_byteBuffer[1] = (byte)(len >> 24);
            len = len & 0x00FFFFFF;
            m_byteBuffer[2] = (byte)(len >> 16);
            len = len & 0x0000FFFF;
            m_byteBuffer[3] = (byte)(len >> 8);
            len = len & 0x000000FF;
            m_byteBuffer[4] = (byte)(len);
            return 5;
        }

        /// <summary>
        /// Overwrites the 5-byte length at offset; only safe where a 5-byte length was written
        /// earlier.
        /// </summary>
        internal void PatchImageLen(int offset, int image_length)
        {
            int len = Set5bLengthBytes_pctx(image_length);
            m_outStream.Overwrite(offset, m_byteBuffer, 0, len);
        }

        internal int WriteElementNull() {
            return (m_outStream.WriteUB1((byte)KOPI20_LN_ELNL));
        }

        internal int WriteAtomicNull()
        {
            return (m_outStream.WriteUB1((byte)KOPI20_LN_ATMN));
        }

        internal int WriteImmediatelyEmbeddedElementNull(byte null_adtno)
        {
            m_byteBuffer[0] = (byte)KOPI20_LN_IEMN;
            m_byteBuffer[1] = null_adtno;
            m_outStream.Write(m_byteBuffer, 0, 2);
            return 2;
        }

        internal int Write5bLengthBytes_pctx(int len)
        {
            int rc = Set5bLengthBytes_pctx(len);
            m_outStream.Write(m_byteBuffer, 0, rc);
            return rc;
        }

        internal int WriteSB2(int len)
        {
            m_byteBuffer[0] = (byte)((len >> 8) & 0xFF);
            m_byteBuffer[1] = (byte)(len & 0xFF);
            m_outStream.Write(m_byteBuffer, 0, 2);
            return 2;
        }

        // write length
        internal int WriteLength(int len)
        {
            // Example: 245 is written as the single byte F5; 246 is written as FE 00 00 00 F6.
            if (len <= KOPI20_LN_MAXV) {
                return m_outStream.WriteUB1((byte)len);
            } else {
                return Write5bLengthBytes_pctx(len);
            }
        }

        internal int WriteData(byte b)
        {
            return m_outStream.WriteUB1(b);
        }

        internal int WriteData(byte[] b)
        {
            int l = b.Length;
            m_outStream.Write(b);
            return l;
        }

        internal int WriteImageHeader(bool withPrefix)
        {
            // KOPI20_LN_MAXV + 1 forces the 5-byte form, reserving room that PatchImageLen can
            // later fill with the real length.
            return WriteImageHeader(KOPI20_LN_MAXV + 1, withPrefix);
        }   // WriteImageHeader overload

        // Write the image header for an object with withPrefix == false
        //
        //    1000 0100   <- flag byte with 8th and 3rd lsb set
        //              1 <- version number
        //              ? <- length encoding (1 byte or 5 bytes)
        //
        // Write the image header for an object with withPrefix == true
        //
        //    1000 0000   <- flag byte with 8th lsb set
        //              1 <- version number
        //              ? <- length encoding (1 byte or 5 bytes)
        internal int WriteImageHeader(int image_length, bool withPrefix)
        {
            // rc counts the flag and version bytes; WriteLength adds 1 or 5 for the length.
            int rc = 2;
            if (withPrefix) {
                m_byteBuffer[0] = (byte)KOPI20_IF_IS81;
            } else {
                m_byteBuffer[0] = (byte)(KOPI20_IF_IS81 | KOPI20_IF_NOPS);
            }
            m_byteBuffer[1] = (byte)KOPI20_VERSION;
            m_outStream.Write(m_byteBuffer, 0, 2);
            return (rc + WriteLength(image_length));
        }   // WriteImageHeader

        internal int WriteCollImageHeader(int num_collection_items, int typeVersion, byte collTypeID)
        {
            // The placeholder length forces 5-byte encoding, so the header can be patched once the
            // real size is known.
            return WriteCollImageHeader(KOPI20_LN_MAXV + 1,
                num_collection_items, typeVersion, collTypeID);
        }   // WriteCollImageHeader overload 

        internal int WriteCollImageHeader(int image_length, int num_collection_items, 
            int typeVersion, byte collTypeID)
        {
            // Image Header
            int commonLen = 5;
            m_byteBuffer[0] = (byte)(KOPI20_IF_IS81 | 
                KOPI20_IF_COLL);
            m_byteBuffer[1] = (byte)KOPI20_VERSION;
            m_outStream.Write(m_byteBuffer, 0, 2);
            commonLen += WriteLength(image_length);

            // Prefix
            //          1 <- KOPUP_INLINE_COLL (xdb3.c define)
            //         ? <- type version (with length encoding)
            //         ? <- 0 means no info, 0x10 for an index-by table
            m_byteBuffer[0] = KOPUP_INLINE_COLL;
            // The second prefix byte marks a version as present along with the inline flag.
            m_byteBuffer[1] = (byte)(KOPUP_VSN_PRESENT | KOPUP_INLINE_COLL);
            // The first prefix byte grows by 5 or 2 for the version bytes. Example: version 3
            // gives prefix bytes 03 11 and then 00 03.
            if (typeVersion > KOPI20_LN_MAXV) {
                m_byteBuffer[0] += 5;
                commonLen += 5;
                m_outStream.Write(m_byteBuffer, 0, 2);   
                // write type version number with length
                WriteLength(typeVersion);
            } else {
                m_byteBuffer[0] += 2;
                commonLen += 2;
                m_outStream.Write(m_byteBuffer, 0, 2);   
                // write type version number with length
                WriteSB2(typeVersion);
            }
            // An index-by table has the INDX flag in the type-info byte; other collection types
            // write 0.
            if (collTypeID == KOPU_UPT_INDEX_TBL) {
                m_byteBuffer[0] = (byte)KOPI20_CF_INDX;
            } else {
                m_byteBuffer[0] = KOPUP_TYPEINFO_NONE;
            }
            m_outStream.Write(m_byteBuffer, 0, 1);
            commonLen += WriteLength(num_collection_items);
            return commonLen;
        }   // WriteCollImageHeader - For arrays and nested tables

        // Write the image header for an object with no length (which makes it use the Streaming Format)
        //
        //   1001 0000   <-  flag byte with 5th lsb set + 8th lsb set
        //              1 <- version number
        //              ? <- length encoding (1 byte or 5 bytes)
        //
        // Write the prefix for the nested table
        //
        //              ?  <- prefix segment length
        //     0000 0000   <- flag byte with no bits set in it
        internal int WriteCollImageHeader(byte[] prefix_segment)
        {
            return WriteCollImageHeader(KOPI20_LN_MAXV + 1,
                prefix_segment);
        }   // WriteCollImageHeader overload 

        internal int WriteCollImageHeader(int image_length, byte[] prefix_segment)
        {
            int prefix_len = prefix_segment.Length;
            // 3 counts the flag, version and zero flag bytes; the two lengths are added as they
            // are written.
            int commonLen = 3 + prefix_len;          

            // Image Header
            m_byteBuffer[0] = (byte)(KOPI20_IF_IS81 | 
                KOPI20_IF_DEGN);
            m_byteBuffer[1] = (byte)KOPI20_VERSION;
            m_outStream.Write(m_byteBuffer, 0, 2);
            commonLen += WriteLength(image_length);
            
            // prefix length
            commonLen += WriteLength(prefix_len + 1);

            m_byteBuffer[0] = 0;
            m_outStream.Write(m_byteBuffer, 0, 1);

            m_outStream.Write(prefix_segment, 0, prefix_len);
            return commonLen;
        }   // WriteCollImageHeader - For INDEX BY TABLE

        internal byte[] Stream2Bytes()
        {
            return m_outStream.ToArray();
        }
    }
}
