/*
 * Keeps a built-in value as a raw byte image, where a null or empty image means a null value.
 * ReleaseResource drops the bytes and marks the value null again.
 */
using OracleInternal.Common;
using OracleInternal.UDT.Common;

namespace OracleInternal.UDT.Types
{
    internal class UDTCustomBuiltInInst : UDTInst, IUDTCustomBuiltInInst
    {
        protected byte[] m_bytes;
        protected bool m_bIsNull = true;
        
        internal UDTCustomBuiltInInst(UDTBasedType udtType, byte[] image) : base(udtType)
        {
            // Because an empty array counts as null, OracleBytes is null whenever IsNull is true.
            if (image!=null && image.Length != 0)
            {
                m_bytes = image;
                m_bIsNull = false;
            }
        }

        public override bool IsNull
        {
            get
            {
                return m_bIsNull;
            }
        }

        public byte[] OracleBytes
        {
            get
            {
                return m_bytes;
            }
        }

        public override void ReleaseResource()
        {
            m_bytes = null;
            m_bIsNull = true;
        }
    }
}
