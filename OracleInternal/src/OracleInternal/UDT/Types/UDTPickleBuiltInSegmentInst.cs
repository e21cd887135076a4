/*
 * Represents a built-in attribute whose bytes stay in the shared pickled image instead of being
 * copied. Create and Initialize read the attribute's length, point a child reader at the data
 * starting at the parent reader's current offset, and then skip the parent past those bytes so the
 * next attribute is read from the right place. The starting offset is remembered so that
 * ImageReader can rewind the child reader whenever the value is read on demand. A null attribute
 * consumes its one marker byte and leaves the instance empty.
 */
namespace OracleInternal.UDT.Types
{
    using Oracle.ManagedDataAccess.Client;
    using OracleInternal.ConnectionPool;

    internal class UDTPickleBuiltInSegmentInst : UDTPickleBuiltInInst
    {
        // udt image buffers
        UDTPickleContextReader m_udtImageReader = null;
        /// <summary>
        /// Absolute offset in the image where this attribute's data starts; ImageReader rewinds the
        /// child reader to this offset.
        /// </summary>
        int m_imageOrgOffset;

        internal static UDTPickleBuiltInSegmentInst Create(OracleConnection conn, UDTBasedType udtType, 
            UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            // The child reader starts at the parent's offset right after the length, so it sees
            // only the attribute data.
            int length = udtImageReader.ReadRestOfLength(lenFlags);

            try
            {
                return new UDTPickleBuiltInSegmentInst(
                    (UDTBuiltInType)udtType, udtImageReader.Image, udtImageReader.AbsoluteOffset, length);
            }
            finally
            {
                // Runs in finally so the parent reader moves past the data even if construction
                // fails; a length of 12 advances the parent by 12 bytes, and a zero length has
                // nothing to skip.
                if (length > 0)
                {
                    udtImageReader.SkipBytes(length);
                }
            }
        }

        internal static UDTPickleBuiltInSegmentInst Create(OracleConnection conn, UDTBasedType udtType, 
            UDTPickleContextReader udtImageReader)
        {
            UDTPickleBuiltInSegmentInst udtAttrInst;

            // Attribute itself can be null
            if (udtImageReader.CheckNull())
            {
                // For a null attribute, only the single null marker byte is consumed from the
                // parent reader.
                try
                {
                    udtAttrInst = new UDTPickleBuiltInSegmentInst((UDTBuiltInType)udtType);
                }
                finally
                {
                    udtImageReader.SkipBytes(1);
                }
            }
            else
            {
                int length = udtImageReader.ReadLength();
                try
                {
                    udtAttrInst = new UDTPickleBuiltInSegmentInst(
                        (UDTBuiltInType)udtType, udtImageReader.Image, udtImageReader.AbsoluteOffset, length);
                }
                finally
                {
                    if (length > 0)
                    {
                        udtImageReader.SkipBytes(length);
                    }
                }
            }
            return udtAttrInst;

        }

        internal UDTPickleBuiltInSegmentInst(UDTBuiltInType udtType) : base(udtType) 
        { }

        UDTPickleBuiltInSegmentInst(UDTBuiltInType udtType, PickleImage image, long offset, long imageLength)
            : base(udtType)
        {
            m_udtImageReader =
                UDTPickleContextReader.CreateUDTPickleReader(image, (int)offset, (int)imageLength);
                
            // for accessor read on demand (if user does not retrieve the value)
            m_imageOrgOffset = (int)offset;
            m_imageLen = (int)imageLength;
            m_bIsNull = false;
        }

        internal UDTPickleContextReader ImageReader
        {
            get
            {
                // used in accessor read on demand for pickled data
                // the data might have been read previously
                // so the offset needs resetting
                m_udtImageReader.AbsoluteOffset = m_imageOrgOffset;
                return m_udtImageReader;
            }
        }

        /// <summary>
        /// Clears the offset and the child reader as well as the base state, so a reused instance
        /// keeps no position from the previous value.
        /// </summary>
        public override void InitializePickleNull()
        {
            Reset();
            m_imageOrgOffset = 0;
            if (m_udtImageReader != null)
                m_udtImageReader.Reset();
        }

        /// <summary>
        /// A reused instance keeps its child reader and points it at the new data instead of
        /// creating another.
        /// </summary>
        public override void Initialize(UDTPickleContextReader udtImageReader)
        {
            if (udtImageReader.CheckNull()) // Attribute itself can be null
            {
                try
                {
                    InitializePickleNull();
                }
                finally
                {
                    udtImageReader.SkipBytes(1);
                }
                return;
            }

            m_imageLen = udtImageReader.ReadLength();
            try
            {
                m_bIsNull = false;

                // Captured before the finally skips the parent reader, since after the skip
                // AbsoluteOffset points past this attribute.
                m_imageOrgOffset = udtImageReader.AbsoluteOffset;
                // reuse the image reader if it is not null
                if (m_udtImageReader != null)
                    m_udtImageReader.Initialize(udtImageReader.Image, udtImageReader.AbsoluteOffset, m_imageLen);
                else
                    m_udtImageReader =
                        UDTPickleContextReader.CreateUDTPickleReader(udtImageReader.Image, 
                                        udtImageReader.AbsoluteOffset, m_imageLen);
            }
            finally
            {
                if (m_imageLen > 0)
                {
                    udtImageReader.SkipBytes(m_imageLen);
                }
            }
        }

        /// <summary>
        /// Works like the other overload, but the caller has already read the length flags, so
        /// there is no null check and the length comes from ReadRestOfLength.
        /// </summary>
        public override void Initialize(UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            m_imageLen = udtImageReader.ReadRestOfLength(lenFlags);
            
            try
            {
                m_bIsNull = false;

                m_imageOrgOffset = udtImageReader.AbsoluteOffset;
                // reuse the image reader if it is not null
                if (m_udtImageReader != null)
                    m_udtImageReader.Initialize(udtImageReader.Image, udtImageReader.AbsoluteOffset, m_imageLen);
                else
                    m_udtImageReader = UDTPickleContextReader.CreateUDTPickleReader(udtImageReader.Image, 
                                                    udtImageReader.AbsoluteOffset, m_imageLen);
            }
            finally
            {
                if (m_imageLen > 0)
                {
                    udtImageReader.SkipBytes(m_imageLen);
                }
            }
        }
    
        public override void ReleaseResource()
        {
        }
    }
}
