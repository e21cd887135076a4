/*
 * Wraps a BLOB attribute read from a pickled UDT image, where the image holds only a LOB locator
 * and the data is fetched through an OracleBlob built from that locator. The static factories or
 * the Initialize overloads read the locator from a UDTPickleContextReader and advance it past the
 * value. GetBytes then opens an OracleBlob on demand and caches it in m_blob, which
 * ReleaseResource and InitializePickleNull dispose. GetOracleBlob instead hands out a fresh
 * OracleBlob on every call, which the caller must dispose.
 */
using System;


using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.UDT.Common;

namespace OracleInternal.UDT.Types
{
    internal class UDTPickleBlobInst : UDTPickleBuiltInBytesInst
    {
        internal UDTDbType               m_lobTypeCode;
        /// <summary>
        /// Raw locator bytes taken from the image; null or empty means there is no LOB to open.
        /// </summary>
        internal byte[]                  m_lobLocator;
        /// <summary>
        /// Blob opened lazily by either GetBytes overload and reused by later calls until
        /// ReleaseResource disposes it.
        /// </summary>
        internal OracleBlob              m_blob;

        /// <summary>
        /// Used when the caller has already consumed the first length byte and passes it as
        /// lenFlags; ReadDataValue(lenFlags) reads a further four-byte length only when that byte
        /// is 254. A zero-length locator yields an empty instance.
        /// </summary>
        internal static UDTPickleBlobInst CreateBlobInst(OracleConnection conn,
            UDTBasedType udtType,UDTPickleContextReader udtImageReader, Byte lenFlags)
        {
            byte[] lobLocator = udtImageReader.ReadDataValue(lenFlags);
            if (lobLocator == null || lobLocator.Length == 0)
                return new UDTPickleBlobInst((UDTBlobType)udtType);

            return new UDTPickleBlobInst(conn,
                (UDTBlobType)udtType, lobLocator);
        }

        /// <summary>
        /// Reads the whole length prefix itself; a 0xFF prefix makes ReadDataValue return null,
        /// which, like a zero length, yields an empty instance.
        /// </summary>
        internal static UDTPickleBlobInst CreateBlobInst(OracleConnection conn,
            UDTBasedType udtType,UDTPickleContextReader udtImageReader)
        {
            byte[] lobLocator  = udtImageReader.ReadDataValue();
            if (lobLocator == null || lobLocator.Length == 0)
                return new UDTPickleBlobInst((UDTBlobType)udtType);

            return new UDTPickleBlobInst( conn,
                (UDTBlobType)udtType, lobLocator);
        }
        internal UDTPickleBlobInst(UDTBlobType blobType)
            :base( blobType)
        {
            // Empty LOB
        }
        private UDTPickleBlobInst(OracleConnection conn,
            UDTBlobType blobType,byte[] lobLocator)
            :base(blobType,lobLocator)
        {
            m_lobLocator = lobLocator;
        }

        public override void InitializePickleNull()
        {
            // Disposes any cached blob first, because the locator it was opened from is cleared
            // below.
            ReleaseResource();
            base.InitializePickleNull();
            m_lobLocator = null;
        }

        public override void  Initialize(UDTPickleContextReader udtImageReader)
        {
            // CheckNull only peeks at the current byte, so the null marker is consumed by the
            // SkipBytes in finally, and the reader moves past it even if resetting the value
            // throws.
            if(udtImageReader.CheckNull())
            {
                try
                {
                    InitializePickleNull();
                }
                finally
                {
                    // always read at least one byte
                    udtImageReader.SkipBytes(1);
                }
                return;
            }

            ReleaseResource();
            // ReadLength takes a one-byte length or, for first bytes from 246 to 254, a following
            // four-byte length; a length of 0 is handled as a null value.
            m_imageLen = udtImageReader.ReadLength();
            if (m_imageLen > 0)
            {
                m_bIsNull = false;
                m_lobLocator = udtImageReader.ReadBytes(m_imageLen);
                // m_bytes and m_lobLocator refer to the same array.
                m_bytes = m_lobLocator;
            }
            else
                InitializePickleNull();
        }

        /// <summary>
        /// Same as the overload above, except the first length byte was already read by the caller
        /// and arrives as lenFlags; only 254 pulls a further four-byte length.
        /// </summary>
        public override void Initialize(UDTPickleContextReader udtImageReader,byte  lenFlags)
        {
            ReleaseResource();
            m_imageLen = udtImageReader.ReadRestOfLength(lenFlags);
            if (m_imageLen > 0)
            {
                m_bIsNull = false;
                m_lobLocator = udtImageReader.ReadBytes(m_imageLen);
                m_bytes = m_lobLocator;
            }
            else
                InitializePickleNull();
        }

        public override void ReleaseResource()
        {
            if (m_blob != null)
            {
                m_blob.Dispose();
                m_blob = null;
            }
        }

        /// <summary>
        /// Returns the whole LOB content, opening and caching m_blob on first use; returns null
        /// when there is no locator.
        /// </summary>
        internal byte[] GetBytes(OracleConnection conn)
        {
            byte[]  byteValue = null;
            if (m_blob == null)
            {
                if (m_lobLocator != null && m_lobLocator.Length > 0)
                    m_blob = new OracleBlob(conn,m_lobLocator);
            }
            if (m_blob != null)
                byteValue = m_blob.Value;

            return byteValue;
        }

        /// <summary>
        /// Reads at most maxLength bytes from the start of the LOB, e.g. a 1000-byte BLOB with
        /// maxLength 256 yields 256 bytes; with no locator it returns an empty array rather than
        /// null.
        /// </summary>
        internal byte[] GetBytes(OracleConnection conn,
                                  long maxLength)
        {
            byte[]    buffer = null;
            long      offset = 0;

            if ( m_blob == null )
            {
                if ( m_lobLocator == null || m_lobLocator.Length == 0 )
                {
                    return new byte[0];
                }

                m_blob = new OracleBlob( conn, m_lobLocator );
            }

            try
            {
                    // The cached blob's current position is saved here and restored in finally, so
                    // this read leaves m_blob positioned as it was for later calls.
                    offset = m_blob.Position;
                    m_blob.Position = 0;
                    long totalLength = m_blob.Length;
                    if (totalLength > maxLength)
                    {
                        totalLength = maxLength;
                    }
                    buffer = new byte[totalLength];
                    m_blob.Read(buffer, 0, (int) totalLength);
                    return buffer;
            }
            finally
            {
                m_blob.Position = offset;
            }
        }

        /// <summary>
        /// Builds a new OracleBlob rather than returning m_blob, so ReleaseResource never disposes
        /// the object handed out; with no locator it returns OracleBlob.Null.
        /// </summary>
        internal OracleBlob GetOracleBlob(OracleConnection conn)
        {
            if (m_lobLocator != null && m_lobLocator.Length > 0)
                return new OracleBlob(conn, m_lobLocator);

            return OracleBlob.Null;
        }
    }
}
