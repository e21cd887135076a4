/*
 * Represents a pickled collection whose elements are decoded from a context reader over the image.
 * UnpickleElements turns the elements into a custom CLR array with one status per element, and
 * WriteUnpickleElements streams them to a JSON writer. Both read the element count at the reader's
 * current offset, walk the elements with a single reused element instance, and restore the offset
 * afterwards so the collection can be decoded again. GetValue and its wrappers describe the type
 * and then hand this instance to the collection type, which builds the result.
 */
namespace OracleInternal.UDT.Types
{
    using System;
    using System.Text.Json;

    using Oracle.ManagedDataAccess.Client;
    using OracleInternal.ConnectionPool;
    using OracleInternal.Common;
    using OracleInternal.TTC;

    /// <summary>
    /// The locator subclass overrides GetValue and WriteJson to take elements from a locator
    /// instead of from inline element data.
    /// </summary>
    internal class UDTPickleCollectionInst : UDTPickleNamedInst, IUDTPickleNamedInst
    {
        // Prefix Flags
        internal byte m_prefixFlags;

        // attribute reader which is used to unpickle elements
        internal IUDTPickleInst m_elementInst;

        // UDT instance ctor
        internal UDTPickleCollectionInst(UDTCollectionType collType) : base(collType)
        { }

        // UDT instance ctor for unpickle
        internal UDTPickleCollectionInst(UDTCollectionType collType, PickleImage image, long offset, long imageLength)
            : base(collType)
        {
            // With a null image, no reader is created and the state is not moved to ContextReader.
            if (image != null)
            {
                m_udtImageReader =
                    UDTPickleContextReader.CreateUDTPickleReader(image, (int)offset, (int)imageLength);
                SetState(UDTState.ContextReader); // Initialize the state
            }
            // Offset and length are recorded even when no image is given.
            m_imageOrgOffset = (int)offset;
            m_imageLen = (int)imageLength;
        }

        internal byte PrefixFlag
        {
            get
            {
                return m_prefixFlags;
            }
            set
            {
                m_prefixFlags = value;
            }
        }

        /// <summary>
        /// True when the low bit, KOPUP_INLINE_COLL, of the prefix flags is set; for example, flags
        /// 0x11 give true and 0x10 give false.
        /// </summary>
        internal bool IsInLineImage
        {
            get
            {
                return UDTPickleContext.IsInLineImage(m_prefixFlags);
            }
        }

        /// <summary>
        /// The collection itself holds nothing to release; element resources are released inside
        /// the unpickling loops.
        /// </summary>
        public override void ReleaseResource()
        { }

        /// <summary>
        /// Returns the elements as the custom array built by the collection type and fills
        /// elementStatusArray with each element's status, leaving the reader at the offset it had
        /// on entry.
        /// </summary>
        internal Array UnpickleElements(OracleConnection conn, out OracleUdtStatus[] elementStatusArray)
        {
            UDTCollectionType collType = (UDTCollectionType)m_udtType;
            UDTBasedType elemType = collType.ElementType;

            // save the current pointer
            IUDTPickleInst elementInst = m_elementInst;
            // The finally puts the reader back at this offset, so repeated calls start at the
            // element count again; without it, a second call would read from the end of the
            // elements.
            int origOffset = m_udtImageReader.AbsoluteOffset;
            try
            {

                // Read the length and Construct the c# array
                int clrArrayLen = m_udtImageReader.ReadLength();
                
                // A count of zero skips the loop and gives a status array of length zero.
                Array elementArr = collType.GetCustomArray(conn, clrArrayLen);
                elementStatusArray = new OracleUdtStatus[clrArrayLen];
                object elementValue = null;
                OracleUdtStatus elemUdtStatus;
                OracleUdtStatus[] elemStatusArray;
                // Read once before the loop; when false, element instances are never asked to
                // release resources.
                bool bMightHasReleaseResource = elemType.MightHasResource;
                
                // do GetValue for each element
                for (int i = 0; i < clrArrayLen; i++)
                {
                    try
                    {
                        // The previous element instance is passed to CreateAttrInstance and the
                        // returned one is kept, so one instance can serve all elements; the first
                        // element starts from the cached m_elementInst.
                        try
                        {
                            // create an attribute inst and unpickle the data
                            elementInst = elemType.CreateAttrInstance(conn, elementInst, m_udtImageReader);
                        }
                        catch (Exception exception)
                        {
                            // Every creation failure is traced first. Type id 2 is the nested
                            // table value (KOPU_UPT_NEST_TBL), so an XML element type in such a
                            // table that reports the unsupported image type error becomes
                            // NotSupportedException, and every other error is rethrown.
                            OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.UDT,
                                OracleTraceClassName.UDTPickleCollectionInst,
                                OracleTraceFuncName.UnpickleElements,
                                exception, null);

                            // support of xmltype with nested table
                            if (elemType.IsXmlType && (collType.m_typeID == 2) && (exception is OracleException))
                            {
                                if (((OracleException)exception).Number == ResourceStringConstants.XML_NOT_SUPPORTED_IMAGE_TYPE)
                                {
                                    Trace.Write(OracleTraceLevel.Private, 
                                            OracleTraceTag.UDT | OracleTraceTag.Warning, OracleTraceClassName.UDTPickleCollectionInst,
                                            OracleTraceFuncName.UnpickleElements,
                                            $"Encountering RDBMS bug32462218:  TypeName={elemType.UDTTypeCode}:{elemType.FullTypeName}, Error={-7327}");

                                    throw new NotSupportedException(
                                        OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_NOT_SUPPORTED,
                                            Trace.s_eventLogSource,
                                            "XmlType of Nested Table"));
                                }
                                else
                                {
                                    throw exception;
                                }
                            }
                            else
                            {
                                throw exception;
                            }
                        }

                        // the attr may not have any value to unpickle
                        if (elementInst != null && !elementInst.IsNull)
                        {
                            // Reached only for a non-null element, whose own status goes into its
                            // slot.
                            elementValue =
                                elementInst.GetCustomValue(conn, out elemUdtStatus, out elemStatusArray);
                            elementStatusArray[i] = elemUdtStatus;
                        }
                        else
                        {
                            // A missing instance or a null element gives the type's null custom
                            // value with status Null, so every slot of both arrays is filled.
                            elementValue = elemType.GetNullCustomValue(conn);
                            elementStatusArray[i] = OracleUdtStatus.Null;
                        }

                        // set the value into array
                        elementArr.SetValue(elementValue, i);
                    }
                    finally
                    {
                        // Runs for each element, including one that failed, because the instance
                        // may already hold a value with resources.
                        if (elementInst != null)
                        {
                            // the element might have been initialized with non-null value
                            // which may contains resources
                            if (bMightHasReleaseResource)
                            {
                                elementInst.ReleaseResource();
                            }
                        }
                    }
                }
                
                // The finally below also caches the last element instance in m_elementInst when
                // none was cached, so later calls can reuse it.
                return elementArr;
            }
            finally
            {
                // reset the ptr
                m_udtImageReader.AbsoluteOffset = origOffset;
                // set primitiveInst to null, so
                // memory can be freed if not being used
                if (m_elementInst == null && elementInst != null)
                    m_elementInst = elementInst;
            }
        }

        /// <summary>
        /// Writes each element's JSON in order without opening or closing an array, because
        /// WriteUDTJson adds the brackets; it follows the same offset-restore, reuse and release
        /// rules as UnpickleElements.
        /// </summary>
        internal void WriteUnpickleElements(OracleConnection conn, Utf8JsonWriter writer)
        {
            UDTCollectionType collType = (UDTCollectionType)m_udtType;
            UDTBasedType elemType = collType.ElementType;

            // save the current pointer
            IUDTPickleInst elementInst = m_elementInst;
            // Saved for the same reason as in UnpickleElements: the finally puts the reader back
            // here.
            int origOffset = m_udtImageReader.AbsoluteOffset;
            try
            {

                // Read the length and Construct the c# array
                int clrArrayLen = m_udtImageReader.ReadLength();

                bool bMightHasReleaseResource = elemType.MightHasResource;
                
                // do GetValue for each element
                for (int i = 0; i < clrArrayLen; i++)
                {
                    try
                    {
                        try
                        {
                            // create an attribute inst and unpickle the data
                            elementInst = elemType.CreateAttrInstance(conn, elementInst, m_udtImageReader);
                        }
                        catch (Exception e)
                        {
                            // Errors are traced and then mapped the same way as in
                            // UnpickleElements.
                            OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.UDT,
                                OracleTraceClassName.UDTPickleCollectionInst, OracleTraceFuncName.WriteUnpickleElements, e, null);

                            // support of xmltype with nested table
                            if (elemType.IsXmlType && (collType.m_typeID == 2) && (e is OracleException))
                            {
                                if (((OracleException)e).Number == ResourceStringConstants.XML_NOT_SUPPORTED_IMAGE_TYPE)
                                {
                                    Trace.Write(OracleTraceLevel.Private,
                                            OracleTraceTag.UDT | OracleTraceTag.Warning, OracleTraceClassName.UDTPickleCollectionInst,
                                            OracleTraceFuncName.WriteUnpickleElements,
                                            $"Encountering RDBMS bug32462218:  TypeName={elemType.UDTTypeCode}:{elemType.FullTypeName}, Error={-7327}");

                                    throw new NotSupportedException(
                                        OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_NOT_SUPPORTED,
                                            Trace.s_eventLogSource,
                                            "XmlType of Nested Table"));
                                }
                                else
                                {
                                    throw e;
                                }
                            }
                            else
                            {
                                throw e;
                            }
                        }

                        // the attr may not have any value to unpickle
                        elementInst.WriteJson(conn, writer);
                    }
                    finally
                    {
                        // Releases after each element so that resources held by the reused
                        // instance are freed before the next element is read.
                        if (bMightHasReleaseResource && elementInst != null)
                        {
                            elementInst.ReleaseResource();
                        }
                    }
                }
            }
            finally
            {
                // reset the ptr
                m_udtImageReader.AbsoluteOffset = origOffset;
                // set primitiveInst to null, so
                // memory can be freed if not being used
                if (m_elementInst == null && elementInst != null)
                    m_elementInst = elementInst;
            }
        }

        /// <summary>
        /// Describes the custom type first; a null collection then returns the type's null custom
        /// value with a null status array, and otherwise the collection type builds the value from
        /// this instance, with bGetElements passed through.
        /// </summary>
        virtual protected object GetValue(OracleConnection conn, bool bGetElements, out OracleUdtStatus udtStatus, out OracleUdtStatus[] elemStatusArray)
        {
            if(ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private, 
                    OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTPickleCollectionInst, 
                    OracleTraceFuncName.GetValue, m_udtType.FullTypeName);
            }
            try
            {
                UDTCollectionType collType = (UDTCollectionType)m_udtType;
                UDTBasedType elemType = collType.ElementType;

                // Runs before the null check, so a null collection still triggers the describe.
                collType.DescribeCustomType(conn);

                if (IsNull)
                {
                    udtStatus = OracleUdtStatus.Null;
                    elemStatusArray = null;
                    return m_udtType.GetNullCustomValue(conn);
                }
                udtStatus = OracleUdtStatus.NotNull;
                return collType.GetValue(conn, this, bGetElements, out elemStatusArray);
            }
            finally
            {
                if(ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write(OracleTraceLevel.Private, 
                        OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTPickleCollectionInst, 
                        OracleTraceFuncName.GetValue, m_udtType.FullTypeName);
                }
            }
        }

        /// <summary>
        /// Passes true for bGetElements, while GetCustomValue passes false; apart from that, the
        /// two take the same path.
        /// </summary>
        internal object GetElements(OracleConnection conn, out OracleUdtStatus udtStatus, out OracleUdtStatus[] elemStatusArray)
        {
            return GetValue(conn, true, out udtStatus, out elemStatusArray);
        }

        public override object GetCustomValue(OracleConnection conn, out OracleUdtStatus udtStatus, out OracleUdtStatus[] elemStatusArray)
        {
            return GetValue(conn, false, out udtStatus, out elemStatusArray);
        }

        /// <summary>
        /// Discards both statuses and returns only the value.
        /// </summary>
        public override object GetCustomValue(OracleConnection conn)
        {
            OracleUdtStatus[] elemStatusArray;
            OracleUdtStatus udtStatus;

            return GetCustomValue(conn, out udtStatus, out elemStatusArray);
        }

        /// <summary>
        /// Wraps the elements in a JSON array; for example, a three-element collection produces
        /// [a,b,c], with each element written by its own instance.
        /// </summary>
        public override void WriteUDTJson(OracleConnection conn, Utf8JsonWriter writer)
        {
            if(ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private, 
                    OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTPickleCollectionInst, 
                    OracleTraceFuncName.GetUDTJsonString, m_udtType.FullTypeName);
            }
            try
            {
                writer.WriteStartArray();
                WriteUnpickleElements(conn, writer);
                writer.WriteEndArray();
            }
            finally
            {
                if(ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write(OracleTraceLevel.Private, 
                        OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTPickleCollectionInst, 
                        OracleTraceFuncName.GetUDTJsonString, m_udtType.FullTypeName);
                }
            }
        }
    }
}
