/*
 * Represents a collection whose pickled image carries a locator instead of inline elements.
 * Construction and InitUDTInstance read the whole image range as the locator bytes and set the
 * state to Locator. GetValue and WriteJson then pass the instance to the collection type's
 * locator-based methods instead of unpickling elements.
 */
namespace OracleInternal.UDT.Types
{
    using Oracle.ManagedDataAccess.Client;
    using OracleInternal.ConnectionPool;
    using OracleInternal.Common;

    using System.Text.Json;

    internal class UDTPickleCollectionLocatorInst : UDTPickleCollectionInst
    {
        // the lob locator data
        byte[] m_locator;

        internal UDTPickleCollectionLocatorInst(UDTCollectionType collType, PickleImage image, long offset, long imageLength) 
            : base(collType, image, offset, imageLength)
        {
            // Replaces the ContextReader state set by the base constructor; the image must be
            // non-null here, because the base creates the reader only for a non-null image and the
            // next line reads from it.
            SetState(UDTState.Locator); // Initialize the state
            // Read the locator
            m_locator = m_udtImageReader.ReadBytes((int)imageLength);
        }

        internal byte[] Locator
        {
            get
            {
                return m_locator;
            }
        }  // property Locator

        /// <summary>
        /// The locator is read after the base call, and the state is set last so the instance ends
        /// in Locator state whatever the base call left.
        /// </summary>
        internal override void InitUDTInstance(OracleConnection conn, PickleImage image, long offset, long length)
        {
            base.InitUDTInstance(conn, image, offset, length);

            // Read the locator
            m_locator = m_udtImageReader.ReadBytes((int)length);

            SetState(UDTState.Locator); // Initialize the state
        }

        /// <summary>
        /// Drops the locator along with the base null state, so a reused instance keeps no old
        /// locator.
        /// </summary>
        public override void InitializePickleNull()
        {
            base.InitializePickleNull();
            m_locator = null;
        }

        /// <summary>
        /// Uses the same null handling as the base GetValue, but a non-null value comes from the
        /// locator through GetValueFromLocator.
        /// </summary>
        protected override object GetValue(OracleConnection conn, bool bGetElements, out OracleUdtStatus udtStatus, out OracleUdtStatus[] elemStatusArray)
        {
            if(ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTPickleCollectionInst,
                            OracleTraceFuncName.GetValue, m_udtType.FullTypeName);
            }
            try
            {
                UDTCollectionType collType = (UDTCollectionType)m_udtType;
                collType.DescribeCustomType(conn);
                if (IsNull)
                {
                    udtStatus = OracleUdtStatus.Null;
                    elemStatusArray = null;
                    return m_udtType.GetNullCustomValue(conn);
                }
                udtStatus = OracleUdtStatus.NotNull;
                return collType.GetValueFromLocator(conn, this, bGetElements, out elemStatusArray);

            }
            finally
            {
                if(ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTPickleCollectionInst,
                                OracleTraceFuncName.GetValue, m_udtType.FullTypeName);
                }
           }
        }

        /// <summary>
        /// A null collection is written as JSON null; otherwise the collection type produces the
        /// JSON from the locator.
        /// </summary>
        public override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name)
        {
            if (IsNull)
            {
                WriteJsonNull(conn, writer, name);
                return;
            }

            UDTCollectionType collType = (UDTCollectionType)m_udtType;
            collType.WriteJsonFromLocator(conn, writer, this);
        }
    }
}
