/*
 * Holds built-in UDT values stored as plain bytes, either read from a pickled image or given
 * directly. Create and Initialize read a length and then that many bytes from the image reader.
 * The lenFlags forms let the reader finish the length from flags the caller already has. Null or
 * empty input leaves the value null with a length of zero.
 */
using OracleInternal.UDT.Common;
using OracleInternal.Common;

namespace OracleInternal.UDT.Types
{
    // For storing byte[] based ADT instances
    internal class UDTPickleBuiltInBytesInst : UDTPickleBuiltInInst
    {
        protected byte[] m_bytes;
        internal bool m_bSuppressGetDecimalInvalidCastException;

        internal static UDTPickleBuiltInBytesInst Create(UDTBasedType udtType, UDTPickleContextReader udtImageReader)
        {
            //Extract value
            byte[] byteArray = udtImageReader.ReadDataValue();

            return new UDTPickleBuiltInBytesInst(udtType, byteArray);
        }

        internal static UDTPickleBuiltInBytesInst Create(UDTBasedType udtType, UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            byte[] byteArray = udtImageReader.ReadDataValue(lenFlags);
            return new UDTPickleBuiltInBytesInst(udtType, byteArray);
        }

        protected internal UDTPickleBuiltInBytesInst(UDTBasedType udtType) : base(udtType)
        {
        }

        // The constructor is for The user specified input values.
        protected UDTPickleBuiltInBytesInst(UDTBasedType udtType, byte[] image) : base(udtType)
        {
            // Null or empty input keeps the null defaults, so m_imageLen stays 0.
            if (image != null && image.Length != 0)
            {
                m_bIsNull = false;
                m_imageLen = image.Length;
                m_bytes = image;
            }
        }

        // The constructor is for output binders
        internal UDTPickleBuiltInBytesInst(UDTBasedType udtType, byte[] image, int imageLen) : base(udtType)
        {
            // imageLen is stored apart from the array, so PickleImageLength may differ from
            // m_bytes.Length; a zero length keeps the value null.
            if (image != null && image.Length != 0 && imageLen != 0)
            {
                m_bIsNull = false;
                m_imageLen = imageLen;
                m_bytes = image;
            }
        }

        internal byte[] OracleBytes
        {
            get
            {
                return m_bytes;
            }
        }

        public override void InitializePickleNull()
        {
            Reset();
            m_bytes = null;
        }


        public override void Initialize(UDTPickleContextReader udtImageReader)
        {
            if (udtImageReader.CheckNull())
            {
                // The null marker byte is skipped in finally, so the reader moves past it even if
                // resetting throws.
                try
                {
                    InitializePickleNull();
                }
                finally
                {
                    udtImageReader.SkipBytes(DBConvert.oneByte);
                }

                return;
            }

            //Extract length
            m_imageLen = udtImageReader.ReadLength();
            // The length is read before the bytes, and the value is marked non-null even when the
            // length is zero.
            m_bIsNull = false;

            //Extract value
            m_bytes = udtImageReader.ReadBytes(m_imageLen);
        }

        public override void Initialize(UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            m_imageLen = udtImageReader.ReadRestOfLength(lenFlags);
            m_bIsNull = false;

            //Extract value
            m_bytes = udtImageReader.ReadBytes(m_imageLen);
        }

        /// <summary>
        /// Only managed byte arrays are held, so there is nothing to release.
        /// </summary>
        public override void ReleaseResource()
        {
        }
    }
}
