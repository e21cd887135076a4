/*
 * Describes the XMLTYPE object type for UDT handling and converts its values between pickled
 * images, OracleXmlTypeImpl objects and .NET custom values. Type metadata is fixed in the
 * constructor, with the TOID taken from TTCXmlTypePickler, so ParseTypeInfo reads nothing from the
 * TDS. On read, CreateUDTInstance and the reader-based CreateAttrInstance overloads route to
 * UnpickleXml, which hands the image to TTCXmlTypeAccessor and wraps the result in a
 * UDTPickleXmlTypeInst. GetCustomValue and WriteJson then turn that instance into strings, chars
 * or Oracle types. On write, CreateAttrInstance builds a UDTXmlTypeInst from a .NET value chosen
 * by m_customTypeCode, and Pickle serialises it through TTCXmlTypePickler.
 */
namespace OracleInternal.UDT.Types
{
  using System;
  using OracleInternal.Common;
  using OracleInternal.UDT.Common;
  using Network;
  using ServiceObjects;  
  using System.Data;
  using TTC;
  using OracleInternal.TTC.Accessors;
  using UDT;
  using Oracle.ManagedDataAccess.Client;
  using Oracle.ManagedDataAccess.Types;

  internal class UDTXmlType : UDTNamedType
  {
    #region Fields

    internal const string PUBLIC_XMLTYPE_STRING_VALUE = "PUBLIC.XMLTYPE";
    internal const string SYS_XMLTYPE_STRING_VALUE = "SYS.XMLTYPE";
    internal const string XMLTYPE_SYS_OWNER = "SYS";
    internal const string XMLTYPE_PUBLIC_OWNER = "PUBLIC";
    internal const string XMLTYPE_NAME = "XMLTYPE";

    internal static UDTXmlType s_UDTXmlType;

    internal long m_maxLen;

    internal long m_flagBits;

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// The connection is not used, and each call builds a new instance.
    /// </summary>
    internal static UDTXmlType GetUDTXmlType(OracleConnection conn, string schemaName,
      string typeName)
    {
      return new UDTXmlType(schemaName, typeName);
    }

    internal UDTXmlType(string schemaName, string typeName) : 
      base(schemaName, typeName, UDTDbType.XmlType)
    {
       // Metadata is assigned directly rather than parsed, marking the type final, instantiable
       // and not a subtype.
       m_toid = TTCXmlTypePickler.TOID;
       m_version = 1;
       m_bIsInstantiable = true;
       m_tdsVersion = 1;
       m_bIsFinalType = true;
       m_bIsTDSAttr = true;
       m_bIsSubType = false;
       m_bHasMetaData = true;
       m_customTypeCode = CustomTypeCode.Unknown;
    }

    #endregion

    #region Properties

    internal override bool IsXmlType
    {
      get { return true; }
    }

    internal override bool IsSupportedAttributeType
    {
      get { return true; }
    }

    internal override bool MightHasResource
    {
      get { return true; }
    }
   
    #endregion

    #region Parsing methods

    /// <summary>
    /// The constructor has already set all metadata, so there is nothing to read from the TDS.
    /// </summary>
    internal override void ParseTypeInfo(OracleConnection conn, 
      int index, UDTTDSReader tdsReader)
    {
    }

    #endregion

    #region Unpickling methods

    internal IUDTPickleNamedInst UnpickleXml(OracleConnection conn, 
      UDTPickleXmlTypeInst xmlTypeInst, UDTPickleContextReader udtImageReader)
    {
      // The header is read only to learn the total length: two flag bytes are skipped and the
      // length is read. The reader is then moved back so the accessor parses the image from its
      // first byte.
      int xmlStreamBegin = udtImageReader.AbsoluteOffset; // Begining of the xmltype
      udtImageReader.SkipBytes(2); // flags
      long xmlStreamLen = udtImageReader.ReadLength(); // SSLEN
      udtImageReader.AbsoluteOffset = xmlStreamBegin; // Position back

      OraXmlTypeHeader xhh = new OraXmlTypeHeader();
      OraXmlTypeData xdd = null; 

      TTCXmlTypeAccessor.UnpickleXmlType(conn.m_oracleConnectionImpl,
                                        udtImageReader, xhh, out xdd);

      OracleXmlTypeImpl oraxml = new OracleXmlTypeImpl(conn.m_oracleConnectionImpl, xhh, xdd);

      // For CLOB-backed XML, the stored locator is replaced by the one TTCLob.GetLocator returns
      // for it.
      if (oraxml.m_typeOfXmlType == TypeOfXmlType.Clob)
      {
        byte[] reloc = TTCLob.GetLocator(oraxml.m_xmlTypeData.m_xmlLobLocator);
        oraxml.m_xmlTypeData.m_xmlLobLocator = reloc;
      }

      // A supplied instance is reinitialised in place, otherwise a new one is made; either way it
      // keeps the raw image with its start and length.
      if (xmlTypeInst != null)
      {
        xmlTypeInst.InitializeXml(conn, oraxml, udtImageReader.Image, xmlStreamBegin,
                                 xmlStreamLen);        
      }
      else
      {
        xmlTypeInst = new UDTPickleXmlTypeInst(conn, this, oraxml, udtImageReader.Image, xmlStreamBegin,
                                         xmlStreamLen);
      }
      
      // The reader is placed at start plus length, whatever the accessor consumed. An image
      // starting at 100 with length 40 leaves the reader at 140 for the next attribute.
      udtImageReader.SkipTo(xmlStreamBegin + xmlStreamLen);

      return xmlTypeInst;
    }

    internal override IUDTPickleNamedInst
      CreateUDTInstance(OracleConnection conn, IUDTPickleNamedInst xmlTypeInst, 
        UDTPickleContextReader udtImageReader)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT,
          OracleTraceClassName.UDTXmlType,
          OracleTraceFuncName.CreateUDTInstance, this.FullTypeName);
      }
      try
      {
        // Because of the cast, a non-null instance passed in must be a UDTPickleXmlTypeInst; null
        // leads to a new instance.
        return UnpickleXml(conn, (UDTPickleXmlTypeInst)xmlTypeInst,
                                 udtImageReader);
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT,
            OracleTraceClassName.UDTXmlType,
            OracleTraceFuncName.CreateUDTInstance, this.FullTypeName);
        }
      }
    }

    internal override IUDTPickleInst CreateAttrInstance(
      OracleConnection conn, IUDTPickleInst pickleInst, 
      UDTPickleContextReader udtImageReader)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT,
          OracleTraceClassName.UDTXmlType,
          OracleTraceFuncName.CreateAttrInstance, this.FullTypeName);
      }
      try
      {
        // Reads the one-byte length flags that come before the attribute and passes them to the
        // overload below.
        byte lenFlags = udtImageReader.ReadByte();

        return CreateAttrInstance(conn, pickleInst, udtImageReader, lenFlags);
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT,
            OracleTraceClassName.UDTXmlType,
            OracleTraceFuncName.CreateAttrInstance, this.FullTypeName);
        }
      }
    }

    internal override IUDTPickleInst CreateAttrInstance(
      OracleConnection conn, IUDTPickleInst pickleInst, 
      UDTPickleContextReader udtImageReader, byte lenFlags)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT,
          OracleTraceClassName.UDTXmlType,
          OracleTraceFuncName.CreateAttrInstance, this.FullTypeName);
      }
      try
      {
        // A null element returns a null instance, reusing pickleInst when given, and reads no more
        // of the image.
        if (UDTPickleContextReader.IsElementNull(lenFlags))        
        {
          return CreateNullPickleInstance(pickleInst);  
        }

        // Array, VARRAY or opaque:
        udtImageReader.SkipRestOfLength(lenFlags);       

        // Once the rest of the length prefix is consumed, the reader sits at the XML image itself.
        return UnpickleXml(conn, (UDTPickleXmlTypeInst)pickleInst,
                           udtImageReader);
      }
      catch (Exception e)
      {
        // Errors are written to the trace whatever the trace level setting, then rethrown.
        Trace.Write(OracleTraceLevel.Private,
           OracleTraceTag.Error | OracleTraceTag.UDT,
           OracleTraceClassName.UDTXmlType,
           OracleTraceFuncName.CreateAttrInstance,
           string.Format("Type={0}, Error: {1}",
           FullTypeName, e.Message));  
        throw e;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT,
            OracleTraceClassName.UDTXmlType,
            OracleTraceFuncName.CreateAttrInstance, this.FullTypeName);
        }
      }
    }
        
    internal override IUDTCustomInst
      CreateAttrInstance(OracleConnection conn, int attrIndex,
                         object attrValue, object udtStatusArray)
    {
      // A null value yields no instance, so the caller gets null rather than a null XML instance.
      if (IsNullCustomValue(conn, attrIndex, attrValue, udtStatusArray))
      {
        return null;
      }
      OracleXmlTypeImpl xmltype = null;
      // Every listed code becomes string-form XML data. Codes not listed, including the Unknown
      // set by the constructor, produce no instance.
      switch (m_customTypeCode)
      {
        case CustomTypeCode.OracleXmlType:
          xmltype = new OracleXmlTypeImpl(conn.m_oracleConnectionImpl, 
            TypeOfXmlType.String, TypeOfXmlData.String,
            ((OracleXmlType)attrValue).Value);
          break;
        case CustomTypeCode.OracleString:
          xmltype = new OracleXmlTypeImpl(conn.m_oracleConnectionImpl, 
            TypeOfXmlType.String, TypeOfXmlData.String,
            ((OracleString)attrValue).Value);
          break;
        case CustomTypeCode.String:
          xmltype = new OracleXmlTypeImpl(conn.m_oracleConnectionImpl, 
            TypeOfXmlType.String, TypeOfXmlData.String,
            (string)attrValue);
          break;
        case CustomTypeCode.Chars:
          xmltype = new OracleXmlTypeImpl(conn.m_oracleConnectionImpl, 
            TypeOfXmlType.String, TypeOfXmlData.Chars, attrValue);
          break;
        case CustomTypeCode.CharsNullable:
          // Nullable chars are first converted to a plain char array, then handled like Chars.
          char[] arr = 
            UDTBuiltInType.ConvertNullableCharsToChars((Nullable<char>[])attrValue);
           xmltype = new OracleXmlTypeImpl(conn.m_oracleConnectionImpl, 
            TypeOfXmlType.String, TypeOfXmlData.Chars, arr);
           break;
      }
      if (xmltype == null)
      {
        return null;
      }
      return new UDTXmlTypeInst(this, xmltype);
    }

    internal override IUDTPickleInst
      CreateNullPickleInstance(IUDTPickleInst pickleInst)
    {
      // The given instance is reused by marking it null; otherwise a new instance built from this
      // type alone is returned.
      if (pickleInst != null)
      {
        pickleInst.InitializePickleNull();  
        return pickleInst;
      }

      return new UDTPickleXmlTypeInst(this);
    }
    
    internal override object GetNullCustomValue(OracleConnection conn,
      CustomTypeCode customTypeCode)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                    OracleTraceClassName.UDTXmlType,
                    OracleTraceFuncName.GetNullCustomValue,
                    "TypeName={0}, CustomTypeCode={1}",
                    FullTypeName, customTypeCode.ToString());
      }
      // Oracle types get their Null value, while string and char codes, and any other code, get
      // plain null.
      switch (customTypeCode)
      {
        case CustomTypeCode.OracleXmlType:
          return OracleXmlType.Null;
        case CustomTypeCode.OracleString:
          return OracleString.Null;
        case CustomTypeCode.Chars:
        case CustomTypeCode.String:
        case CustomTypeCode.CharsNullable:
          return null;
        default :
          return null;
      }
    }

    internal override object GetCustomValue(OracleConnection conn, 
      CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTXmlType,
                    OracleTraceFuncName.GetCustomValue, FullTypeName);
      }
      
      OracleXmlTypeImpl xmlval = 
        ((UDTPickleXmlTypeInst)udtInst).XmlValue;
      try
      {
        // An empty XML value maps to an empty form for each code: OracleXmlType.Null, String.Empty
        // for String and UdtJsonVal, OracleString.Null, or null for char arrays. Otherwise the
        // text from GetString is wrapped or converted.
        switch (customTypeCode)
        {
          case CustomTypeCode.OracleXmlType:
            if (xmlval.IsEmptyXmlTypeData())
            {
              return OracleXmlType.Null;
            }
            string str = xmlval.GetString();
            return new OracleXmlType(conn, str);
          case CustomTypeCode.String:
          case CustomTypeCode.UdtJsonVal:
            if (xmlval.IsEmptyXmlTypeData())
            {
              return String.Empty;
            }
            return (String)xmlval.GetString();
          case CustomTypeCode.OracleString:
            if (xmlval.IsEmptyXmlTypeData())
            {
              return OracleString.Null;
            }
            return new OracleString(xmlval.GetString());
          case CustomTypeCode.Chars:
          case CustomTypeCode.CharsNullable:
            if (xmlval.IsEmptyXmlTypeData())
            {
              return null;
            }
            char[] chs = ((String) xmlval.GetString()).ToCharArray();
            // CharsNullable converts the array to nullable chars, while Chars returns it as is.
            if (customTypeCode == CustomTypeCode.CharsNullable)
            {
              return UDTBuiltInType.ConvertCharsToNullableChars(chs);
            }
            return (char[])chs;
          default :
            return null;
        }
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT,
             OracleTraceClassName.UDTXmlType,
             OracleTraceFuncName.GetCustomValue, FullTypeName);
        }        
      }
    }
   
    internal override void WriteJson(OracleConnection conn, System.Text.Json.Utf8JsonWriter writer, 
          string name, IUDTPickleInst udtInst)
    {
      // UdtJsonVal is used, so an empty XML value is written as an empty JSON string rather than
      // JSON null.
      string val = (string)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteString(name, val);
    }

    internal override void WriteJson(OracleConnection conn, System.Text.Json.Utf8JsonWriter writer,
      IUDTPickleInst udtInst)
    {
      string val = (string)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteStringValue(val);
    }
    
    internal override bool IsNullCustomValue(OracleConnection conn, int attrIndex, 
      Object value, Object udtStatusArray)
    {

      // The generic null check runs first. After it, an OracleXmlType or OracleString counts as
      // null through its IsNull, and a string counts as null when empty. Values whose runtime type
      // does not match the code, and all char codes, count as non-null here.
      if (IsNullValue(attrIndex, value, udtStatusArray))
      {
        return true;
      }
      bool bIsnull = false;
      switch (m_customTypeCode)
      {
        case CustomTypeCode.OracleXmlType:
          if (value is OracleXmlType)
          {
            bIsnull = (((OracleXmlType)value).IsNull);
            break;
          }
          break;
        case CustomTypeCode.OracleString:
          if (value is OracleString)
          {
            bIsnull = (((OracleString)value).IsNull);
            break;
          }
          break;
        case CustomTypeCode.String:
          if (value is string)
          {
            bIsnull = String.IsNullOrEmpty((string) value);
          }
          break;
      }
      return bIsnull;
    }
    #endregion

    #region Pickling methods

    internal override int PickleNull(UDTPickleContextWriter ctx)
    {
      return ctx.WriteElementNull();
    }

    internal override int Pickle(OracleConnection conn, UDTPickleContextWriter pickleCtxWriter, 
      IUDTCustomInst inst)
    {
      UDTXmlTypeInst xmlInst = (UDTXmlTypeInst)inst;
      // A null instance is written as an element null marker, and its result is whatever
      // WriteElementNull returns.
      if (inst.IsNull)
      {
        return PickleNull(pickleCtxWriter);
      }

      OracleXmlTypeImpl xmlVal = xmlInst.XmlValue;
      // The XML is pickled with the connection's database character set converter and written as
      // one block; the return value is the image length in bytes.
      byte[] img = TTCXmlTypePickler.Pickle(conn.m_oracleConnectionImpl.m_marshallingEngine.m_dbCharSetConv, xmlVal); 

      pickleCtxWriter.WriteData(img);
      
      return img.Length;
    }
    #endregion
  }
}
