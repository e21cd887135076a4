/*
 * Base for named UDT instances backed by a slice of a pickled image. InitUDTInstance records the
 * slice's offset and length and points a reusable context reader at it. It marks the state as
 * ContextReader so that later decoding reads through that reader. A zero length makes the instance
 * null instead. Reset clears the slice but keeps the reader object for the next image.
 */
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.UDT.Common;
using OracleInternal.UDT.Metadata;
using OracleInternal.ConnectionPool;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
    internal abstract class UDTPickleNamedInst : UDTNamedInst, IUDTPickleNamedInst
    {
        protected int m_imageLen;
        protected int m_imageOrgOffset;
        protected UDTPickleContextReader m_udtImageReader;

        protected UDTPickleNamedInst(UDTNamedType udtType) : base(udtType)
        {
        }

        public abstract object GetCustomValue(OracleConnection conn, out OracleUdtStatus udtStatus, out OracleUdtStatus[] elemStatusArray);
        public abstract object GetCustomValue(OracleConnection conn);
        public abstract void WriteUDTJson(OracleConnection conn, Utf8JsonWriter writer);

        public int PickleImageLength
        {
            get
            {
                return m_imageLen;
            }
        }

        internal virtual void InitUDTInstance(OracleConnection conn, PickleImage image, long offset, long length)
        {
            // A zero-length slice is treated as a null value, and no reader is set up.
            if (length == 0 )
            {
                InitializePickleNull();
                return;
            }

            m_imageLen = (int)length;
            m_imageOrgOffset = (int)offset;

            // An existing reader is re-pointed at the new slice instead of a new one being
            // created.
            if (m_udtImageReader != null)
            {
                m_udtImageReader.Initialize(image, m_imageOrgOffset, m_imageLen);
            }
            else
            {
                m_udtImageReader = UDTPickleContextReader.CreateUDTPickleReader(image, m_imageOrgOffset, m_imageLen);
            }

            // Setting Null first clears flags left from a previous image, and then ContextReader
            // is added on top.
            SetState(UDTState.Null);
            SetState(UDTState.ContextReader);
        }

        public override void Reset()
        {
            base.Reset();
            m_imageLen = 0;
            m_imageOrgOffset = 0;
            // The reader is reset but kept, so the next InitUDTInstance call can reuse it.
            if (m_udtImageReader != null)
            {
                m_udtImageReader.Reset();
            }
        }

        public virtual void InitializePickleNull()
        {
            Reset();
        }

        public virtual void WriteJsonNull(OracleConnection conn, Utf8JsonWriter writer, string name)
        {
            writer.WriteNull(name);
        }

        public virtual void WriteJsonNull(OracleConnection conn, Utf8JsonWriter writer)
        {
            writer.WriteNullValue();
        }

        /// <summary>
        /// Nulls go to the overridable WriteJsonNull, and all other values go to the UDT type's
        /// writer.
        /// </summary>
        public virtual void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name)
        {
            if (IsNull)
            {
                WriteJsonNull(conn, writer, name);
                return;
            }
            m_udtType.WriteJson(conn, writer, name, this);
        }

        public virtual void WriteJson(OracleConnection conn, Utf8JsonWriter writer)
        {
            if (IsNull)
            {
                WriteJsonNull(conn, writer);
                return;
            }
            m_udtType.WriteJson(conn, writer, this);
        }
    }
}
