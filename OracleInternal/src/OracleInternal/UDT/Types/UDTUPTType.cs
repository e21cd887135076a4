/*
 * Describes a named type whose real shape is held in another type, and forwards most work to that
 * type. CreatedFromTDS builds the wrapper and calls ParseTypeInfo, which reads a type ID and an
 * offset from the type description and parses the nested object, collection or opaque type found
 * there into m_actualType. m_typeID and m_actualType are shared state that every later call
 * depends on. Pickle and the CreateAttrInstance overloads switch on m_typeID to write or read
 * values; most other members simply delegate to m_actualType.
 */
using System;
using System.Text.Json;
using OracleInternal.Common;
using OracleInternal.UDT.Common;

namespace OracleInternal.UDT.Types;

internal class UDTUPTType : UDTNamedType
{
    internal const byte KOPU_UPT_ADT = 250;
    internal const byte KOPU_UPT_COLL = 251;
    internal const byte KOPU_UPT_REFCUR = 102;

    private const byte UPT_OPAQUE = 58;
    private const int UnknownNisDataTypeError = -7302;
    private const int UnsupportedNisDataTypeError = -7327;
    private const int UnknownNisDataTypeMessage = 50087;
    private const int ImageLengthMarker = 246;

    /// <summary>
    /// Set by ParseTypeInfo to KOPU_UPT_ADT, KOPU_UPT_COLL or UPT_OPAQUE, since any other ID makes
    /// parsing throw; Pickle and UnpickleUPT branch on it.
    /// </summary>
    internal byte m_typeID;
    /// <summary>
    /// The parsed nested type that most members forward to; it is null until ParseTypeInfo
    /// succeeds.
    /// </summary>
    internal UDTNamedType m_actualType;

    private UDTUPTType(Oracle.ManagedDataAccess.Client.OracleConnection conn, UDTNamedType parent,
        int index)
        : base(conn, parent, index, UDTDbType.Upt)
    {
    }

    /// <summary>
    /// These properties, like the delegating methods at the end of the class, read m_actualType, so
    /// they are only usable after ParseTypeInfo has assigned it.
    /// </summary>
    internal override bool IsXmlType => m_actualType.IsXmlType;

    internal override bool IsSupportedAttributeType => m_actualType.IsSupportedAttributeType;

    internal override bool MightHasResource => m_actualType.MightHasResource;

    internal override Oracle.ManagedDataAccess.Client.CustomTypeCode CustomTypeCode
    {
        get => m_actualType.CustomTypeCode;
        // The setter stores the code both on the nested type and in this wrapper's own field, so
        // the two stay in step while the getter reads only the nested one.
        set => m_actualType.CustomTypeCode = m_customTypeCode = value;
    }

    internal static UDTUPTType CreatedFromTDS(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        UDTNamedType parent, int index, UDTTDSReader tds)
    {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT,
                OracleTraceClassName.UDTUPTType, OracleTraceFuncName.CreatedFromTDS,
                "Parent type is {0}", parent.FullTypeName);
        }

        // Declared outside the try so the finally trace can report the type name once construction
        // succeeded; it stays null if the constructor throws.
        UDTUPTType newType = null;
        try
        {
            newType = new UDTUPTType(conn, parent, index);
            newType.ParseTypeInfo(conn, index, tds);
            return newType;
        }
        finally
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTUPTType, OracleTraceFuncName.CreatedFromTDS,
                    "Parent type is {0}.  UPT Type is {1}", parent.FullTypeName,
                    newType != null ? newType.FullTypeName : string.Empty);
            }
        }
    }

    internal override void ParseTypeInfo(Oracle.ManagedDataAccess.Client.OracleConnection conn, int index,
        UDTTDSReader tdsReader)
    {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT,
                OracleTraceClassName.UDTUPTType, OracleTraceFuncName.ParseTypeInfo,
                FullTypeName);
        }

        try
        {
            // The description holds an 8-byte-read offset followed by a one-byte type ID; the
            // nested type's description lives at that offset, not inline.
            long absOffsetSlot = tdsReader.ReadLong();
            m_typeID = tdsReader.ReadByte();

            // Remembers where the offset-and-ID pair ends so the reader can come back after
            // jumping away.
            long lastPos = tdsReader.RelativeOffset;

            tdsReader.SkipTo(absOffsetSlot);

            // One byte at the target offset is read and discarded before the nested description is
            // parsed.
            tdsReader.ReadByte();

            switch (m_typeID)
            {
                case KOPU_UPT_ADT:
                    // Only the ADT branch reads and drops a long value here; the collection branch
                    // starts parsing straight away.
                    tdsReader.ReadLong();
                    var t1 = UDTObjectType.Create(conn, this, index);
                    // The nested type is parsed by a separate reader over the same TDS bytes,
                    // starting at the outer reader's current absolute position; the next line
                    // advances the outer reader by the amount that reader consumed.
                    var sub = t1.ParseTDS(conn, tdsReader.TDS, tdsReader.AbsoluteOffset);
                    tdsReader.SkipBytes((int)sub.RelativeOffset);
                    // The value returned by the cache call, not necessarily t1, becomes the actual
                    // type.
                    m_actualType = AddParsedTypeToCache(conn, t1);
                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                            OracleTraceClassName.UDTUPTType, OracleTraceFuncName.ParseTypeInfo,
                            "Actual type of {0} UPT is {1}", FullTypeName,
                            m_actualType.UDTTypeCode.ToString());
                    }
                    break;
                // Collections are also created through UDTObjectType.Create and ParseTDS, in the
                // same way as ADTs.
                case KOPU_UPT_COLL:
                    var t2 = UDTObjectType.Create(conn, this, index);
                    var sub2 = t2.ParseTDS(conn, tdsReader.TDS, tdsReader.AbsoluteOffset);
                    tdsReader.SkipBytes((int)sub2.RelativeOffset);
                    m_actualType = AddParsedTypeToCache(conn, t2);
                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                            OracleTraceClassName.UDTUPTType, OracleTraceFuncName.ParseTypeInfo,
                            "Actual type of {0} UPT is {1}", FullTypeName,
                            m_actualType.UDTTypeCode.ToString());
                    }
                    break;
                case UPT_OPAQUE:
                    // Opaque types read their own description directly from the outer reader, so
                    // no extra skip is needed here.
                    m_actualType = UDTOpaqueType.CreatedFromTDS(conn, this, index, tdsReader);
                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                            OracleTraceClassName.UDTUPTType, OracleTraceFuncName.ParseTypeInfo,
                            "Actual type of {0} UPT is {1}", FullTypeName,
                            m_actualType.UDTTypeCode.ToString());
                    }
                    break;
                // Any other type ID, including KOPU_UPT_REFCUR, is rejected; the error text
                // combines the numeric code and the ID read.
                default:
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                        OracleTraceClassName.UDTUPTType, OracleTraceFuncName.ParseTypeInfo,
                        string.Format("Type ID={0}, Error={1}", m_typeID,
                            UnknownNisDataTypeError.ToString()));

                    throw new Oracle.ManagedDataAccess.Client.OracleException(
                        UnknownNisDataTypeError,
                        OracleTraceClassName.UDTUPTType.ToString(),
                        OracleTraceFuncName.ParseTypeInfo.ToString(),
                        Oracle.ManagedDataAccess.Client.OracleStringResourceManager.GetErrorMesg(
                            UnknownNisDataTypeMessage,
                            string.Format("({0}) {1}",
                                UnknownNisDataTypeError,
                                m_typeID.ToString())),
                        -1);
            }

            // Returns the reader to the position just after the offset and type ID, so the caller
            // continues reading the enclosing description correctly; without this step it would
            // resume inside the nested type's bytes.
            tdsReader.SkipTo(lastPos);
        }
        finally
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTUPTType, OracleTraceFuncName.ParseTypeInfo,
                    FullTypeName);
            }
        }
    }

    /// <summary>
    /// Builds the value instance from the image through m_actualType; an opaque type is accepted
    /// only when it is XmlType.
    /// </summary>
    private IUDTPickleNamedInst UnpickleUPT(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader)
    {
        IUDTPickleNamedInst attrInstValue = null;
        switch (m_typeID)
        {
            case KOPU_UPT_ADT:
            case KOPU_UPT_COLL:
                // Both object and collection images are decoded by the nested type itself, with
                // the caller's instance cast to the named-instance interface.
                attrInstValue = m_actualType.CreateUDTInstance(conn,
                    (IUDTPickleNamedInst)pickleInst, udtImageReader);
                break;
            case UPT_OPAQUE:
                if (m_actualType.UDTTypeCode == UDTDbType.XmlType)
                {
                    attrInstValue = m_actualType.CreateUDTInstance(conn,
                        (IUDTPickleNamedInst)pickleInst, udtImageReader);
                }
                else
                {
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                        OracleTraceClassName.UDTUPTType, OracleTraceFuncName.UnpickleUPT,
                        string.Format("TypeName={0}, Error={1}", UDTTypeCode + ":" + FullTypeName,
                            UnsupportedNisDataTypeError.ToString()));

                    throw new NotSupportedException(
                        Oracle.ManagedDataAccess.Client.OracleStringResourceManager.GetErrorMesg(
                            Oracle.ManagedDataAccess.Client.ResourceStringConstants.ODP_NOT_SUPPORTED,
                            Trace.s_eventLogSource,
                            UDTTypeCode + ":" + FullTypeName));
                }
                break;
        }
        return attrInstValue;
    }

    internal override int PickleNull(UDTPickleContextWriter pickleCtxWriter)
    {
        // A null value is written as a single element-null marker, and whatever count the writer
        // returns is passed straight back.
        return pickleCtxWriter.WriteElementNull();
    }

    internal override int Pickle(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        UDTPickleContextWriter pickleCtxWriter, IUDTCustomInst udtInst)
    {
        int pickleImageLength = 0;
        // The start position is captured before the length prefix is written, so PatchImageLen can
        // later fill in the real inner length at that position.
        int offset = (int)pickleCtxWriter.Offset;

        // The prefix starts as the placeholder ImageLengthMarker because the inner image size is
        // not known until it has been written.
        pickleImageLength += pickleCtxWriter.WriteLength(ImageLengthMarker);
        int innerLen = 0;
        if (m_typeID == KOPU_UPT_ADT)
        {
            // For a non-final ADT, the value's own UDTType does the pickling, so a value whose
            // type differs from the declared type is written with its own layout; a final type
            // always uses m_actualType.
            if (!m_actualType.IsFinalType)
            {
                innerLen = ((UDTNamedType)udtInst.UDTType).Pickle(conn, pickleCtxWriter, udtInst);
            }
            else
            {
                innerLen = m_actualType.Pickle(conn, pickleCtxWriter, udtInst);
            }
        }
        else if (m_typeID == KOPU_UPT_COLL || m_typeID == UPT_OPAQUE && m_actualType.UDTTypeCode == UDTDbType.XmlType)
        {
            innerLen = m_actualType.Pickle(conn, pickleCtxWriter, udtInst);
        }
        else
        {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT,
                OracleTraceClassName.UDTUPTType, OracleTraceFuncName.Pickle,
                string.Format("TypeName={0}, Error={1}", UDTTypeCode + ":" + FullTypeName,
                    UnsupportedNisDataTypeError.ToString()));

            throw new NotSupportedException(
                Oracle.ManagedDataAccess.Client.OracleStringResourceManager.GetErrorMesg(
                    Oracle.ManagedDataAccess.Client.ResourceStringConstants.ODP_NOT_SUPPORTED,
                    Trace.s_eventLogSource,
                    UDTTypeCode + ":" + FullTypeName));
        }
        // The result counts both the prefix bytes and the inner image: for example, a 5-byte
        // prefix and a 100-byte inner image return 105, while only 100 is patched into the prefix.
        pickleImageLength += innerLen;
        pickleCtxWriter.PatchImageLen(offset, innerLen);
        return pickleImageLength;
    }

    internal override IUDTPickleInst CreateAttrInstance(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader)
    {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT,
                OracleTraceClassName.UDTUPTType, OracleTraceFuncName.CreateAttrInstance,
                FullTypeName);
        }

        try
        {
            // The first byte holds the length flags; a null element returns a null instance from
            // the nested type without reading any further image bytes.
            byte lenFlags = udtImageReader.ReadByte();
            if (UDTPickleContextReader.IsElementNull(lenFlags))
            {
                return m_actualType.CreateNullPickleInstance(pickleInst);
            }
            // The remaining length bytes are skipped rather than used, because UnpickleUPT reads
            // the image through the nested type.
            udtImageReader.SkipRestOfLength(lenFlags);
            var inst = UnpickleUPT(conn, pickleInst, udtImageReader);
            return inst;
        }
        catch (Exception e)
        {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT,
                OracleTraceClassName.UDTUPTType, OracleTraceFuncName.CreateAttrInstance,
                string.Format("TypeName={0}, Error={1}", FullTypeName, e.Message));

            // Errors are traced with the type name before being thrown again to the caller.
            throw e;
        }
        finally
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTUPTType, OracleTraceFuncName.CreateAttrInstance,
                    FullTypeName);
            }
        }
    }

    /// <summary>
    /// In this overload the caller has already read the length-flags byte and passes it in, so
    /// there is no null check here and the rest of the length is read, not skipped.
    /// </summary>
    internal override IUDTPickleInst CreateAttrInstance(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader, byte lenFlags)
    {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT,
                OracleTraceClassName.UDTUPTType, OracleTraceFuncName.CreateAttrInstance,
                FullTypeName);
        }

        try
        {
            udtImageReader.ReadRestOfLength(lenFlags);
            var inst = UnpickleUPT(conn, pickleInst, udtImageReader);
            return inst;
        }
        finally
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTUPTType, OracleTraceFuncName.CreateAttrInstance,
                    FullTypeName);
            }
        }
    }

    internal override IUDTCustomInst CreateAttrInstance(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        int attrIndex, object attrValue, object udtStatus)
    {
        // This and the remaining overrides delegate directly to m_actualType with their arguments
        // unchanged, so the nested type controls building, null handling and JSON output.
        return m_actualType.CreateAttrInstance(conn, attrIndex, attrValue, udtStatus);
    }

    internal override IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst)
    {
        return m_actualType.CreateNullPickleInstance(pickleInst);
    }

    internal override void WriteJson(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
        m_actualType.WriteJson(conn, writer, name, udtInst);
    }

    internal override void WriteJson(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
        m_actualType.WriteJson(conn, writer, udtInst);
    }

    internal override object GetNullCustomValue(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        Oracle.ManagedDataAccess.Client.CustomTypeCode customTypeCode)
    {
        return m_actualType.GetNullCustomValue(conn, customTypeCode);
    }

    internal override bool IsNullCustomValue(Oracle.ManagedDataAccess.Client.OracleConnection conn,
        int attrIndex, object value, object udtStatusArray)
    {
        return m_actualType.IsNullCustomValue(conn, attrIndex, value, udtStatusArray);
    }
}
