/*
 * Wraps a CLOB or NCLOB attribute read from a pickled UDT image, holding the LOB locator from the
 * image and reading the character data through an OracleClob built from it. The factories and
 * Initialize overloads read the locator from a UDTPickleContextReader; GetString opens an
 * OracleClob on demand, caches it in m_clob and reads its text, while ReleaseResource and
 * InitializePickleNull dispose that cached object. Whether the clob is opened as NCHAR comes from
 * the UDTClobType's IsNChar. GetOracleClob returns a fresh OracleClob that the caller must
 * dispose.
 */
using System;


using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.I18N;

namespace OracleInternal.UDT.Types
{
    internal class UDTPickleClobInst : UDTPickleBuiltInBytesInst
    {
        /// <summary>
        /// Raw locator bytes from the image; null or empty means there is no LOB to open.
        /// </summary>
        internal byte[]               m_lobLocator;
        /// <summary>
        /// Clob opened lazily by either GetString overload and reused by later calls until
        /// ReleaseResource disposes it.
        /// </summary>
        internal OracleClob           m_clob;

        /// <summary>
        /// For callers that already consumed the first length byte; only a value of 254 makes
        /// ReadDataValue read a four-byte length. A zero-length locator gives an empty instance.
        /// </summary>
        internal static UDTPickleClobInst CreateClobInst(OracleConnection conn,
            UDTBasedType udtType,UDTPickleContextReader udtImageReader, Byte lenFlags)
        {
            byte[] lobLocator = udtImageReader.ReadDataValue(lenFlags);
            if (lobLocator == null || lobLocator.Length == 0)
                return new UDTPickleClobInst((UDTClobType)udtType);

            return new UDTPickleClobInst(conn,
                (UDTClobType)udtType, lobLocator);
        }

        /// <summary>
        /// Reads the full length prefix; a 0xFF prefix gives a null locator and, like a zero
        /// length, an empty instance.
        /// </summary>
        internal static UDTPickleClobInst CreateClobInst(OracleConnection conn,
            UDTBasedType udtType,UDTPickleContextReader udtImageReader)
        {
            byte[] lobLocator  = udtImageReader.ReadDataValue();
            if (lobLocator == null || lobLocator.Length == 0)
                return new UDTPickleClobInst((UDTClobType)udtType);

            return new UDTPickleClobInst( conn,
                (UDTClobType)udtType, lobLocator);
        }

        internal UDTPickleClobInst(UDTClobType clobType)
            :base(clobType)
        {
            // Empty LOB
        }

        private UDTPickleClobInst(OracleConnection conn,
            UDTClobType clobType,byte[] lobLocator)
            :base(clobType,lobLocator)
        {
            m_lobLocator = lobLocator;
        }

        public override void InitializePickleNull()
        {
            // Disposes any cached clob before the locator it came from is cleared.
            ReleaseResource();
            base.InitializePickleNull();
            m_lobLocator = null;
        }

        public override void  Initialize(UDTPickleContextReader udtImageReader)
        {
            // CheckNull does not advance the reader, so the 0xFF marker is skipped in finally,
            // even when resetting throws.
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
            // One-byte length, or a four-byte length after a first byte from 246 to 254; zero is
            // handled as a null value.
            m_imageLen = udtImageReader.ReadLength();
            if (m_imageLen > 0)
            {
                m_bIsNull = false;
                m_lobLocator = udtImageReader.ReadBytes(m_imageLen);
                // m_bytes and m_lobLocator share one array.
                m_bytes = m_lobLocator;
            }
            else
                InitializePickleNull();
        }

        /// <summary>
        /// The first length byte was consumed by the caller; only 254 reads four more length bytes.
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
            if (m_clob != null)
            {
                m_clob.Dispose();
                m_clob = null;
            }
        }

        /// <summary>
        /// Returns the full text of the LOB, opening and caching m_clob on first use with the
        /// type's NCHAR setting; returns null when there is no locator.
        /// </summary>
        internal string GetString(OracleConnection conn)
        {
            string stringValue = null;
            if (m_clob == null)
            {
                if (m_lobLocator != null && m_lobLocator.Length > 0)
                    m_clob = new OracleClob(conn, m_lobLocator,
                            ((UDTClobType)m_udtType).IsNChar(), false);
            }

            if (m_clob != null)
                stringValue = m_clob.Value;

            return stringValue;
        }

        /// <summary>
        /// Returns at most maxLength characters from the start, or String.Empty when there is no
        /// locator.
        /// </summary>
        internal string GetString(OracleConnection conn,
                                  long maxLength)
        {
             char[]    buffer = null;
             long      offset = 0;

            if ( m_clob == null )
            {
                if ( m_lobLocator == null || m_lobLocator.Length == 0 )
                {
                    return String.Empty;
                }

                m_clob = new OracleClob( conn, m_lobLocator, 
                       ((UDTClobType) m_udtType).IsNChar(), false);
            }

            try
            {
                // Saves the cached clob's position and restores it in finally so m_clob is left
                // where it was.
                offset = m_clob.Position;
                m_clob.Position = 0;
                // The clob's Length is halved to get a character count: Length 200 gives 100
                // characters, and with maxLength 50 only 50 are read.
                long totalLength = m_clob.Length / 2;
                if (totalLength > maxLength)
                {
                    totalLength = maxLength;
                }
                buffer = new char[totalLength];
                m_clob.Read(buffer, 0, (int) totalLength);
                return new string(buffer);
            }
            finally
            {
                m_clob.Position = offset;
            }
        }

        /// <summary>
        /// Creates a new OracleClob on each call instead of returning m_clob, so ReleaseResource
        /// never disposes it; with no locator it returns OracleClob.Null.
        /// </summary>
        internal OracleClob GetOracleClob(OracleConnection conn)
        {
            if (m_lobLocator != null && m_lobLocator.Length > 0)
                return new OracleClob(conn, m_lobLocator, 
                    ((UDTClobType)m_udtType).IsNChar(), false);

            return OracleClob.Null;
        }
    }
}
