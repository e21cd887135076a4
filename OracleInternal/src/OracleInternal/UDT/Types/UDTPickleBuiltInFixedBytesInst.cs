/*
 * Unpickles a built-in attribute of fixed maximum length into a byte buffer sized to the type's
 * MaxFixedBytesLength. The static Create methods build a new instance, and the Initialize
 * overloads refill an existing one from the shared context reader. The overloads without lenFlags
 * first check for a null marker, while those taking lenFlags get the length from flags the caller
 * has already read.
 */
namespace OracleInternal.UDT.Types
{
    using System;
    using System.Text.Json;

    using Oracle.ManagedDataAccess.Client;
    using OracleInternal.ConnectionPool;
    using OracleInternal.Common;
    using OracleInternal.TTC;

    internal class UDTPickleBuiltInFixedBytesInst : UDTPickleBuiltInBytesInst
    {
        internal static UDTPickleBuiltInFixedBytesInst Create(UDTBasedType udtType, UDTPickleContextReader udtImageReader)
        {
            int length;
            byte[] bytearray;

            UDTPickleBuiltInFixedBytesInst udtAttrInst;
            // Attribute itself can be null
            if (udtImageReader.CheckNull())
            {
                // The null marker byte is skipped in finally, so the shared reader still moves
                // past it when construction throws and the next attribute starts at the right
                // offset.
                try
                {
                    udtAttrInst = new UDTPickleBuiltInFixedBytesInst(udtType);
                }
                finally
                {
                    udtImageReader.SkipBytes(1);
                }
            }
            else
            {
                length = udtImageReader.ReadLength();
                // The buffer is sized to the type's maximum rather than to the read length, and
                // the actual count travels separately as length; for example, with a maximum of 16
                // and 5 bytes read, the instance keeps length 5.
                bytearray = new byte[((UDTBuiltInFixedLenType)udtType).MaxFixedBytesLength];
                bytearray = udtImageReader.ReadBytes(bytearray, length);
                return new UDTPickleBuiltInFixedBytesInst(udtType, bytearray, length);
            }
            return udtAttrInst;
        }

        internal static UDTPickleBuiltInFixedBytesInst Create(UDTBasedType udtType, UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            int length = udtImageReader.ReadRestOfLength(lenFlags);
            byte[] bytearray = new byte[((UDTBuiltInFixedLenType)udtType).MaxFixedBytesLength];
            bytearray = udtImageReader.ReadBytes(bytearray, length);
            return new UDTPickleBuiltInFixedBytesInst(udtType, bytearray, length);
        }

        protected internal UDTPickleBuiltInFixedBytesInst(UDTBasedType udtType) : base(udtType)
        {
            m_bytes = new byte[((UDTBuiltInFixedLenType)udtType).MaxFixedBytesLength];
        }

        internal UDTPickleBuiltInFixedBytesInst(UDTBasedType udtType, byte[] image, int imageLen) 
            : base(udtType, image, imageLen)
        { }

        public override void InitializePickleNull()
        {
            Reset();
        }

        public override void Initialize(UDTPickleContextReader udtImageReader)
        {
            if (udtImageReader.CheckNull())  // Attribute itself can be null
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

            // Refills the buffer allocated in the constructor instead of making a new one for each
            // value, and clears m_bIsNull because the instance may be reused after holding a null
            // value.
            m_imageLen = udtImageReader.ReadLength();
            m_bIsNull = false;
            m_bytes = udtImageReader.ReadBytes(m_bytes, m_imageLen);
        }

        public override void Initialize(UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            m_imageLen = udtImageReader.ReadRestOfLength(lenFlags);
            m_bIsNull = false;
            m_bytes = udtImageReader.ReadBytes(m_bytes, m_imageLen);
        }

        public override void ReleaseResource()
        {
        }
    }
}
