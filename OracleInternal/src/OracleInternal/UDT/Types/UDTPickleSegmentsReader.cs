/*
 * Implements the pickle reader over a PickleDataSegmentsImage whose data is a list of byte
 * segments, with m_imageOffset taken as an absolute position across all of them. Each read fetches
 * bytes through Accessor helpers and then advances the offset by the requested size in a finally
 * block, so the offset moves even when the copy throws. Integers are decoded big-endian through a
 * four-byte scratch buffer shared by the integer reads. Character reads delegate to a Conv
 * converter, and ConvertToString borrows a char buffer from the connection's pool for the duration
 * of the call.
 */
using System;
using System.Collections.Generic;
using OracleInternal.I18N;
using OracleInternal.TTC.Accessors;
using Oracle.ManagedDataAccess.Client;

using Oracle.ManagedDataAccess.Types;


namespace OracleInternal.UDT.Types
{
    // This class is used similar to Buffer in other cases where packet data
    // and other buffers are used.
    // Assumption is that data returned will have alignment taken into 
    // consideration and thus no checks are done during reading buffers within
    // the network layer
    internal sealed class UDTPickleSegmentsReader : UDTPickleContextReader
    {
        private PickleDataSegmentsImage m_pickleImage; // The pickle image
        /// <summary>
        /// Scratch buffer reused by ReadInt, ReadIntInNativeFormat and ReadShortInNativeFormat.
        /// </summary>
        private byte[] m_byte4 = new byte[4];

        internal UDTPickleSegmentsReader(List<ArraySegment<byte>> dataSegments,
            int imageLen)
            : base(dataSegments, imageLen)
        {
            m_imageOffset = 0;
            m_imageLen = imageLen;
            m_pickleImage = 
                   new PickleDataSegmentsImage(dataSegments,imageLen);
        }

        /// <summary>
        /// Throws InvalidCastException unless the image is a PickleDataSegmentsImage.
        /// </summary>
        internal UDTPickleSegmentsReader(PickleImage image, 
             long offset, int imageLen) : base(image, imageLen)
        {
            m_imageOffset = (int)offset;
            m_imageLen = imageLen;
            m_pickleImage = (PickleDataSegmentsImage)image;
        }

        // (UDTPickleContextReader),PickleImage
        internal override PickleImage Image
        {
            get
            {
                return m_pickleImage;
            }
        }

        // (UDTPickleContextReader),PickleImage
        internal override void Initialize(PickleImage image, 
            long offset, long imageLen)
        {
            m_pickleImage = (PickleDataSegmentsImage)image;
            Initialize(offset, imageLen);
        }

        /// <summary>
        /// Reuses the current image object with new segments and rewinds to offset 0, so
        /// m_pickleImage must already exist.
        /// </summary>
        internal void Initialize(List<ArraySegment<byte>> dataSegments, 
            long imageLen)
        {
            m_pickleImage.Initialize(dataSegments, (int)imageLen);
            Initialize(0, imageLen);
        }

        // (UDTPickleContextReader)
        internal override void ReleaseResource()
        {
            // Clears offset, length and user code, then empties the image; a null image is
            // tolerated.
            Reset();
            if (m_pickleImage != null)
                m_pickleImage.Reset();
        }

        // (UDTPickleContextReader)
        internal override bool CheckNull()
        {
            // Peeks without advancing, so callers must skip the 0xFF marker themselves.
            return (Accessor.GetValueAt(m_pickleImage.m_dataSegments,m_imageOffset) & 0xFF) == 0xFF;
        }

        // (UDTPickleContextReader)
        internal override byte ReadByte()
        {
            try
            {
                 return Accessor.GetValueAt(m_pickleImage.m_dataSegments,m_imageOffset);
            }
            finally
            {
                m_imageOffset++;
            }
        }

        // (UDTPickleContextReader)
        internal override int ReadInt()
        {
            try
            {
                Accessor.CopyDataToUserBuffer(m_pickleImage.m_dataSegments,m_imageOffset,m_byte4,0,4);
                long l = 0;
                // Big-endian: bytes 00 00 01 2C give ((0*256+0)*256+1)*256+44 = 300.
                l = (((((((m_byte4[0] & 0xFF) * 256) + (m_byte4[1] & 0xFF)) * 256) + (m_byte4[2] & 0xFF)) * 256)
                        + (m_byte4[3] & 0xFF));
                return (int) l;
            }
            finally
            {
                m_imageOffset += 4;
            }
        }

        // (UDTPickleContextReader)
        internal override void CopyToBuffer(byte[] buf, int offset, int length)
        {
            try
            {
                Accessor.CopyDataToUserBuffer(m_pickleImage.m_dataSegments,m_imageOffset,buf,offset,length);
            }
            finally
            {
                m_imageOffset += length;
            }
        }

        // (UDTPickleContextReader)
        internal override long ReadIntInNativeFormat()
        {
            try
            {
                long v = 0;
                Accessor.CopyDataToUserBuffer(m_pickleImage.m_dataSegments,
                    m_imageOffset, m_byte4, 0, 4);
                // Same big-endian order through shifts: bytes 00 00 01 00 give 256.
                v = v + (m_byte4[0] << 24) + (m_byte4[1] << 16) + 
                    (m_byte4[2] << 8) + (m_byte4[3] & 0xFF);
                return v;
            }
            finally
            {
                m_imageOffset += 4;
            }
        }

        // (UDTPickleContextReader)
        internal override int ReadShortInNativeFormat()
        {
            try
            {
                int v = 0;
                Accessor.CopyDataToUserBuffer(m_pickleImage.m_dataSegments,m_imageOffset,m_byte4,0,2);
                // Two bytes, big-endian: 01 02 gives 258, and the offset moves by 2.
                v = v + (m_byte4[0] << 8) + (m_byte4[1] & 0xFF);
                return v;
            }
            finally
            {
                m_imageOffset += 2;
            }
        }

        // (UDTPickleContextReader)
        internal override char[] ReadChars(Conv conv, int length)
        {
            char[] chars = new char[length];
            // charLen starts as the byte count and the converter updates it to the number of chars
            // produced; the array is trimmed to that size, while the offset still advances by the
            // byte length.
            int charLen = length;
            try
            {
                conv.ConvertBytesToChars((IList<ArraySegment<byte>>)m_pickleImage.m_dataSegments, m_imageOffset, length, chars, 0, ref charLen, true);
                Array.Resize<char>(ref chars, charLen);
                return chars;
            }
            finally
            {
                m_imageOffset += length;
            }
        }

        // (UDTPickleContextReader)
        internal override string ConvertToString(OracleConnection conn,
                                                 Conv conv, int length)
        {
            char[] charArrayBuffer = null;
            try
            {
                // The pooled buffer is handed back in finally; if none was obtained, nothing is
                // enqueued.
                charArrayBuffer = 
                    conn.m_oracleConnectionImpl.m_marshallingEngine.m_charArrayPooler.Dequeue();
                return conv.ConvertBytesToString((IList<ArraySegment<byte>>)m_pickleImage.m_dataSegments,m_imageOffset, length, charArrayBuffer, true);
            }
            finally
            {
                m_imageOffset += (length);

                if (charArrayBuffer != null)
                conn.m_oracleConnectionImpl.m_marshallingEngine.m_charArrayPooler.Enqueue(charArrayBuffer);
            }
        }
    } // UDTPickleSegmentsReader
}
