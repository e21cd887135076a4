/*
 * Describes an opaque database type read from a type descriptor stream, and replaces it with an
 * XmlType descriptor when its SQL name is an XMLTYPE name. CreatedFromTDS builds the object, whose
 * constructor sets the XMLTYPE flag from the SQL name held by the base class; ParseTypeInfo then
 * consumes the descriptor bytes, and only after that is the flag checked. A non-XML opaque type
 * keeps its parsed flag word and maximum length. Each CreateAttrInstance overload and Pickle
 * writes a trace entry and throws NotSupportedException, while a request for a null instance
 * returns null.
 */
using OracleInternal.UDT.Common;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using System;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
  #region UDTOpaqueType - Represents Opaque Type Database Objects

  internal class UDTOpaqueType : UDTNamedType
  {
    #region Public Static Methods

    /// <summary>
    /// Parsing runs before the XMLTYPE check, so the reader moves past this type's descriptor even
    /// when the result is replaced. The replacement is looked up by owner and type name, not built
    /// from the parsed bytes.
    /// </summary>
    internal static UDTNamedType CreatedFromTDS(OracleConnection conn, UDTNamedType parent, int index, UDTTDSReader tds)
    {
      UDTOpaqueType udtType = new UDTOpaqueType(conn, parent, index);

      udtType.ParseTypeInfo(conn, index, tds);

      if (udtType.m_bIsXmlType)
      {
        return UDTXmlType.GetUDTXmlType(conn, udtType.OwnerName, udtType.TypeName);
      }
      else if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
          OracleTraceClassName.UDTOpaqueType,
          OracleTraceFuncName.CreatedFromTDS,
          new string[] { "Opaque type, that is not an XmlType, is created" });
      }

      return udtType;
    }

    #endregion Public Static Methods

    #region Constants

    /// <summary>
    /// Four distinct single-bit masks (1, 2, 4, 8), so each one can be tested on its own against
    /// m_flagBits with a bitwise AND.
    /// </summary>
    internal const long KOLOFLLB = 1L;
    internal const long KOLOFLCL = 2L;
    internal const long KOLOFLUB = 4L;
    internal const long KOLOFLFX = 8L;

    #endregion Constants

    #region Internal Variables

    /// <summary>
    /// These hold the flag word and maximum length as read by ParseTypeInfo. m_bIsXmlType is set
    /// only in the constructor and stays false when the base supplies no SQL name.
    /// </summary>
    internal long m_flagBits;
    internal long m_maxLen;
    internal bool m_bIsXmlType;

    #endregion Internal Variables

    #region Constructor

    protected UDTOpaqueType(OracleConnection conn, UDTNamedType parent, int idx)
      : base(conn, parent, idx, UDTDbType.Opaque)
    {
     if(m_sqlName != null && IsXml(m_sqlName.FullTypeName))
     {
       m_bIsXmlType = true;
     }
    }

    #endregion Constructor

    #region Private Internal Properties

    internal override bool IsSupportedAttributeType
    { get { return false; } }

    #endregion Private Internal Properties

    #region Private Internal Methods

    /// <summary>
    /// This is an exact, case-sensitive match against three spellings, so "sys.xmltype" or
    /// OTHER.XMLTYPE returns false, and a null name compares below each literal and also returns
    /// false.
    /// </summary>
    internal static bool IsXml(string fullName)
    {
      return string.Compare(fullName, "SYS.XMLTYPE") == 0 ||
             string.Compare(fullName, "PUBLIC.XMLTYPE") == 0 ||
             string.Compare(fullName, "XMLTYPE") == 0;
    }

    internal override void ParseTypeInfo(OracleConnection conn, int index,
      UDTTDSReader tdsReader)
    {
      // Five leading bytes are skipped and then two longs are read in this order. The reader
      // position after this call must match what the caller reads next, so the skip count and the
      // read order go together.
      tdsReader.SkipBytes(5);
      m_flagBits = tdsReader.ReadLong();
      m_maxLen = tdsReader.ReadLong();
    }

    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn, 
                                                        IUDTPickleInst pickleInst, 
                                                        UDTPickleContextReader udtImageReader)
    {

      // Unlike the trace in CreatedFromTDS, this trace is written without checking the private
      // trace flag, and it is written before the exception is raised.
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.IN | OracleTraceTag.OUT,
        OracleTraceClassName.UDTOpaqueType,
        OracleTraceFuncName.CreateAttrInstance,
        new string[] { string.Format("TypeName={0}, Error={1}", UDTTypeCode.ToString() + ":" + FullTypeName, (-7327).ToString()) });

      throw new NotSupportedException(OracleStringResourceManager.GetErrorMesg(
        ResourceStringConstants.ODP_NOT_SUPPORTED,
          Trace.s_eventLogSource,
          UDTTypeCode.ToString() + ":" + FullTypeName));
    }

    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn,
      IUDTPickleInst pickleInst,
      UDTPickleContextReader udtImageReader, byte lenFlags)
    {
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.IN | OracleTraceTag.OUT,
       OracleTraceClassName.UDTOpaqueType,
       OracleTraceFuncName.CreateAttrInstance,
       new string[] { string.Format("TypeName={0}, Error={1}", UDTTypeCode.ToString() + ":" + FullTypeName, (-7327).ToString()) });

      throw new NotSupportedException(OracleStringResourceManager.GetErrorMesg(
        ResourceStringConstants.ODP_NOT_SUPPORTED,
          Trace.s_eventLogSource,
          UDTTypeCode.ToString() + ":" + FullTypeName));
    }

    internal override IUDTCustomInst CreateAttrInstance(OracleConnection conn, int attrIndex, object attrValue, object udtStatus)
    {
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.IN | OracleTraceTag.OUT,
        OracleTraceClassName.UDTOpaqueType,
        OracleTraceFuncName.CreateAttrInstance,
        new string[] { string.Format("TypeName={0}, Error={1}", UDTTypeCode.ToString() + ":" + FullTypeName, (-7327).ToString()) });

      throw new NotSupportedException(OracleStringResourceManager.GetErrorMesg(
        ResourceStringConstants.ODP_NOT_SUPPORTED,
          Trace.s_eventLogSource,
          UDTTypeCode.ToString() + ":" + FullTypeName));
    }

    /// <summary>
    /// This returns null instead of throwing, so a null opaque attribute gets past this step while
    /// a non-null one fails in CreateAttrInstance.
    /// </summary>
    internal override IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst)
    {
      return null;
    }

    internal override int Pickle(OracleConnection conn, UDTPickleContextWriter pickleCtxWriter, IUDTCustomInst inst)
    {
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.IN | OracleTraceTag.OUT,
        OracleTraceClassName.UDTOpaqueType,
        OracleTraceFuncName.Pickle,
        new string[] { string.Format("TypeName={0}, Error={1}", UDTTypeCode.ToString() + ":" + FullTypeName, (-7327).ToString()) });

      throw new NotSupportedException(OracleStringResourceManager.GetErrorMesg(
        ResourceStringConstants.ODP_NOT_SUPPORTED,
          Trace.s_eventLogSource,
          UDTTypeCode.ToString() + ":" + FullTypeName));
    }

    #endregion Private Internal Methods

    #region Private Internal Properties

    internal override bool MightHasResource
    {
      get
      {
        return false;
      }
    }

    #endregion
  }

  #endregion UDT_OpaqueType

}
