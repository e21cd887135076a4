/*
 * Converts XML values and built-in scalar attribute values between their pickled database form and
 * .NET objects. The two XML instance classes each hold an OracleXmlTypeImpl, which they dispose
 * and clear in ReleaseResource. The pickle variant also carries a reader over a pickled image, and
 * its conversions are delegated to its type. UDTBasedType is the abstract root of all attribute
 * types: it holds a fixed database type code and a settable custom type code that picks the .NET
 * representation, and its short overloads pass that stored code on. UDTBuiltInType adds the scalar
 * behaviour: a null placeholder for each custom type code, null detection, JSON output as strings,
 * and pickling as a length followed by data bytes. UDTBuiltInFixedLenType changes only the read
 * side, so it uses fixed-bytes pickle instances.
 */
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.ServiceObjects;
using OracleInternal.UDT.Common;
using System;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
  /// <summary>
  /// Instance read from a pickled image that also owns an XML implementation object; that object is
  /// bound to the connection when the instance is set up and disposed in ReleaseResource.
  /// </summary>
  internal class UDTPickleXmlTypeInst : UDTPickleNamedInst
  {
    /// <summary>
    /// Null until one of the initialising paths sets it, and null again after ReleaseResource, so
    /// XmlValue can return null.
    /// </summary>
    private OracleXmlTypeImpl m_xmlTypeImpl;
    /// <summary>
    /// Sets only the type; the image and the XML object are supplied later through InitializeXml.
    /// </summary>
    internal UDTPickleXmlTypeInst(UDTXmlType xmlType)
      : base((UDTNamedType)xmlType)
    {
    }
    internal UDTPickleXmlTypeInst(
      OracleConnection conn,
      UDTXmlType xmlType,
      OracleXmlTypeImpl xmlImpl,
      PickleImage image,
      long offset,
      long imageLength)
      : base((UDTNamedType)xmlType)
    {
      // With a null image no reader is created and the ContextReader state is not set, but the
      // offset, length and XML object are still recorded.
      if (image != null)
      {
        // The long offset and length are cast to int without a range check, so image positions
        // must fit in an int.
        this.m_udtImageReader = UDTPickleContextReader.CreateUDTPickleReader(image, (int)offset, (int)imageLength);
        this.SetState(UDTState.ContextReader);
      }
      this.m_imageOrgOffset = (int)offset;
      this.m_imageLen = (int)imageLength;
      this.m_xmlTypeImpl = xmlImpl;
      // xmlImpl must be non-null, because Initialize is called on it directly; this binds the XML
      // object to the connection.
      this.m_xmlTypeImpl.Initialize(conn);
    }
    internal void InitializeXml(
      OracleConnection conn,
      OracleXmlTypeImpl xmlImpl,
      PickleImage image,
      long offset,
      long imageLength)
    {
      // Second path for an instance built with the one-argument constructor: the base sets up the
      // image, and then the XML object is stored and bound to the connection, as in the full
      // constructor.
      this.InitUDTInstance(conn, image, offset, imageLength);
      this.m_xmlTypeImpl = xmlImpl;
      this.m_xmlTypeImpl.Initialize(conn);
    }
    internal OracleXmlTypeImpl XmlValue => this.m_xmlTypeImpl;
    public override void ReleaseResource()
    {
      // The null check and the reset to null make a second call do nothing.
      if (this.m_xmlTypeImpl != null)
      {
        this.m_xmlTypeImpl.Dispose();
        this.m_xmlTypeImpl = (OracleXmlTypeImpl)null;
      }
    }
    public override object GetCustomValue(
      OracleConnection conn,
      out OracleUdtStatus udtStatus,
      out OracleUdtStatus[] elemStatusArray)
    {
      // The entry and exit traces are written only when private tracing is on; the finally block
      // writes the exit trace even if the conversion throws.
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTXmlType, OracleTraceFuncName.GetValue, "TypeName={0}, CustomTypeCode={1}", this.m_udtType.FullTypeName, this.m_udtType.CustomTypeCode.ToString());
      try
      {
        // An XML value has no element statuses, so the array is always null here.
        elemStatusArray = (OracleUdtStatus[])null;
        // A null instance yields the type's null placeholder for its stored custom type code, with
        // status Null.
        if (this.IsNull)
        {
          udtStatus = OracleUdtStatus.Null;
          return this.m_udtType.GetNullCustomValue(conn);
        }
        udtStatus = OracleUdtStatus.NotNull;
        // For a non-null value the type converts this instance, using its stored custom type code.
        return this.m_udtType.GetCustomValue(conn, (IUDTPickleInst)this);
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTXmlType, OracleTraceFuncName.GetValue, "TypeName={0}, CustomTypeCode={1}", this.m_udtType.FullTypeName, this.m_udtType.CustomTypeCode.ToString());
      }
    }
    /// <summary>
    /// Convenience overload that discards both statuses.
    /// </summary>
    public override object GetCustomValue(OracleConnection conn)
    {
      OracleUdtStatus[] elemStatusArray;
      OracleUdtStatus udtStatus;
      return this.GetCustomValue(conn, out udtStatus, out elemStatusArray);
    }

    /// <summary>
    /// XML values are not written as JSON: this always traces error -7350 and then throws an
    /// OracleException with that code and message 50087, which includes the type name.
    /// </summary>
    public override void WriteUDTJson(OracleConnection conn, Utf8JsonWriter writer)
    {
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT, OracleTraceClassName.OracleUdt, OracleTraceFuncName.GetData, string.Format("TypeName={0}, Error={1}", (object)this.m_udtType.FullTypeName, (object)(-7350).ToString()));
      throw new OracleException(-7350, OracleTraceClassName.OracleUdt.ToString(), OracleTraceFuncName.GetData.ToString(), OracleStringResourceManager.GetErrorMesg(50087, string.Format("({0}) {1}", (object)(-7350), (object)this.m_udtType.FullTypeName)), -1);
    }
  }


  /// <summary>
  /// Instance built from an XML value supplied on the .NET side; it is created in the Xml state and
  /// holds the XML object until ReleaseResource.
  /// </summary>
  internal class UDTXmlTypeInst : UDTNamedInst, IUDTCustomNamedInst, IUDTCustomInst, IUDTInst
  {
    internal OracleXmlTypeImpl m_xmlTypeImpl;
    internal UDTXmlTypeInst(UDTXmlType xmlType, OracleXmlTypeImpl xmlTypeImpl)
      : base((UDTNamedType)xmlType)
    {
      this.m_xmlTypeImpl = xmlTypeImpl;
      this.SetState(UDTState.Xml);
    }
    internal OracleXmlTypeImpl XmlValue => this.m_xmlTypeImpl;
    public override void ReleaseResource()
    {
      // The early return makes repeated releases harmless.
      if (this.m_xmlTypeImpl == null)
        return;
      this.m_xmlTypeImpl.Dispose();
      this.m_xmlTypeImpl = (OracleXmlTypeImpl)null;
    }
  }

  /// <summary>
  /// Built-in types whose pickled data is read as a fixed number of bytes, bounded by
  /// MaxFixedBytesLength. Only the reading and null-instance paths are overridden to use
  /// UDTPickleBuiltInFixedBytesInst; writing, null placeholders and JSON are inherited.
  /// </summary>
  internal abstract class UDTBuiltInFixedLenType : UDTBuiltInType
  {
    internal abstract int MaxFixedBytesLength { get; }

    protected UDTBuiltInFixedLenType(UDTDbType typeCode)
      : base(typeCode)
    {
    }

    protected UDTBuiltInFixedLenType(UDTDbType typeCode, string typeName)
      : base(typeCode)
    {
    }

    /// <summary>
    /// An instance passed in is reused: it is reinitialised on the new reader and returned. It must
    /// be a UDTPickleBuiltInFixedBytesInst or the cast throws. Without one, a new instance is
    /// created.
    /// </summary>
    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn, IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader)
    {
      if (pickleInst != null)
      {
        ((UDTPickleBuiltInFixedBytesInst)pickleInst).Initialize(udtImageReader);
        return pickleInst;
      }
      return (IUDTPickleInst)UDTPickleBuiltInFixedBytesInst.Create((UDTBasedType)this, udtImageReader);
    }

    /// <summary>
    /// Same reuse rule as the overload above, with lenFlags passed on to both initialisation and
    /// creation.
    /// </summary>
    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn, IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader, byte lenFlags)
    {
      if (pickleInst != null)
      {
        ((UDTPickleBuiltInFixedBytesInst)pickleInst).Initialize(udtImageReader, lenFlags);
        return pickleInst;
      }
      return (IUDTPickleInst)UDTPickleBuiltInFixedBytesInst.Create((UDTBasedType)this, udtImageReader, lenFlags);
    }

    /// <summary>
    /// An existing instance is reset to null and reused; otherwise a new fixed-bytes instance is
    /// built from the type alone, with no reader.
    /// </summary>
    internal override IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst)
    {
      if (pickleInst != null)
      {
        pickleInst.InitializePickleNull();
        return pickleInst;
      }
      return (IUDTPickleInst)new UDTPickleBuiltInFixedBytesInst((UDTBasedType)this);
    }
  }

  /// <summary>
  /// Shared base for scalar types such as numbers, strings, dates and Oracle provider types. Values
  /// move between .NET and Oracle form through the custom type code, and are pickled as
  /// length-prefixed byte arrays.
  /// </summary>
  internal abstract class UDTBuiltInType : UDTBasedType
  {
    /// <summary>
    /// Returned as FullTypeName; only the two-argument constructor sets it.
    /// </summary>
    protected string m_typeName;

    /// <summary>
    /// Copies at most length characters and clamps length to the array size. For example, a
    /// 5-character array with length 8 gives a 5-element result. A null array gives null, and a
    /// negative length throws when the array is allocated.
    /// </summary>
    internal static char?[] ConvertCharsToNullableChars(
      char[] chars,
      int length)
    {
      if (chars == null)
        return (char?[])null;
      if (chars.Length < length)
        length = chars.Length;
      char?[] nullableChars = new char?[length];
      for (int index = 0; index < length; ++index)
        nullableChars[index] = new char?(chars[index]);
      return nullableChars;
    }

    internal static char?[] ConvertCharsToNullableChars(char[] chars)
    {
      return chars == null ? (char?[])null : UDTBuiltInType.ConvertCharsToNullableChars(chars, chars.Length);
    }

    /// <summary>
    /// Null entries become char.MinValue ('\0') so the result keeps the input length; for example,
    /// {'a', null, 'c'} gives 'a', '\0', 'c'.
    /// </summary>
    internal static char[] ConvertNullableCharsToChars(char?[] nullableChars)
    {
      if (nullableChars == null)
        return (char[])null;
      char[] chArray = new char[nullableChars.Length];
      for (int index = 0; index < nullableChars.Length; ++index)
        chArray[index] = nullableChars[index].HasValue ? nullableChars[index].Value : char.MinValue;
      return chArray;
    }

    /// <summary>
    /// Wraps each byte; null input gives null output.
    /// </summary>
    internal static byte?[] ConvertBytesToNullableBytes(byte[] bytes)
    {
      if (bytes == null)
        return (byte?[])null;
      byte?[] nullableBytes = new byte?[bytes.Length];
      for (int index = 0; index < bytes.Length; ++index)
        nullableBytes[index] = new byte?(bytes[index]);
      return nullableBytes;
    }

    /// <summary>
    /// Null entries become 0, so positions are kept; for example, {1, null, 3} gives 1, 0, 3.
    /// </summary>
    internal static byte[] ConvertNullableBytesToBytes(byte?[] nullableBytes)
    {
      if (nullableBytes == null)
        return (byte[])null;
      byte[] numArray = new byte[nullableBytes.Length];
      for (int index = 0; index < nullableBytes.Length; ++index)
        numArray[index] = nullableBytes[index].HasValue ? nullableBytes[index].Value : (byte)0;
      return numArray;
    }

    protected UDTBuiltInType(UDTDbType typeCode)
      : base(typeCode)
    {
    }

    protected UDTBuiltInType(UDTDbType typeCode, string typeName)
      : base(typeCode)
    {
      this.m_typeName = typeName;
    }

    internal override string FullTypeName => this.m_typeName;

    /// <summary>
    /// The flags on these lines mark built-in types as not a UDT, not XML, allowed as attributes
    /// and holding no disposable resource.
    /// </summary>
    internal override bool IsUDTType => false;

    internal override bool IsXmlType => false;

    internal override bool IsSupportedAttributeType => true;

    internal override bool MightHasResource => false;

    /// <summary>
    /// Does nothing for built-in types; nothing is read from tdsReader.
    /// </summary>
    internal override void ParseTypeInfo(
      OracleConnection conn,
      int index,
      UDTTDSReader tdsReader)
    {
    }

    /// <summary>
    /// Reuses a passed instance, which must be a UDTPickleBuiltInBytesInst, by reinitialising it on
    /// the reader; otherwise it creates one.
    /// </summary>
    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn, IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader)
    {
      if (pickleInst != null)
      {
        ((UDTPickleBuiltInBytesInst)pickleInst).Initialize(udtImageReader);
        return pickleInst;
      }
      return (IUDTPickleInst)UDTPickleBuiltInBytesInst.Create((UDTBasedType)this, udtImageReader);
    }

    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn, IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader, byte lenFlags)
    {
      if (pickleInst != null)
      {
        ((UDTPickleBuiltInBytesInst)pickleInst).Initialize(udtImageReader, lenFlags);
        return pickleInst;
      }
      return (IUDTPickleInst)UDTPickleBuiltInBytesInst.Create((UDTBasedType)this, udtImageReader, lenFlags);
    }

    /// <summary>
    /// Write side: an attribute judged null gets a null instance reference. Otherwise the .NET
    /// value is converted with the stored custom type code to Oracle bytes and wrapped for Pickle.
    /// </summary>
    internal override IUDTCustomInst CreateAttrInstance(OracleConnection conn, int attrIndex, object attrValue, object udtStatusArray)
    {
      if (this.IsNullCustomValue(conn, attrIndex, attrValue, udtStatusArray))
        return this.CreateNullCustomInstance();
      // The cast requires the subclass's GetOracleValue to return a byte array for the stored
      // code.
      byte[] bytes = (byte[])this.GetOracleValue(conn, attrValue);
      return (IUDTCustomInst)new UDTCustomBuiltInInst((UDTBasedType)this, bytes);
    }

    internal override IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst)
    {
      if (pickleInst != null)
      {
        pickleInst.InitializePickleNull();
        return pickleInst;
      }
      return (IUDTPickleInst)new UDTPickleBuiltInBytesInst((UDTBasedType)this);
    }

    /// <summary>
    /// Chooses the .NET value that stands for a database null, based on the requested code: zero
    /// for plain numeric codes, zero ticks for DateTime and TimeSpan, null for array, string and
    /// nullable codes, and the type's Null for Oracle provider codes.
    /// </summary>
    internal override object GetNullCustomValue(OracleConnection conn, CustomTypeCode customTypeCode)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTBasedType, OracleTraceFuncName.GetNullCustomValue, "TypeName={0}, CustomTypeCode={1}", this.FullTypeName, customTypeCode.ToString());
      switch (customTypeCode)
      {
        case CustomTypeCode.Byte:
        case CustomTypeCode.Decimal:
        case CustomTypeCode.Double:
        case CustomTypeCode.Int16:
        case CustomTypeCode.Int32:
        case CustomTypeCode.Int64:
        case CustomTypeCode.Single:
        case CustomTypeCode.SByte:
        case CustomTypeCode.UInt16:
        case CustomTypeCode.UInt32:
        case CustomTypeCode.UInt64:
          // This is a boxed int for every numeric code listed, so Double or UInt64 also yield an
          // int 0.
          return (object)0;
        case CustomTypeCode.DateTime:
          return (object)new DateTime(0L);
        case CustomTypeCode.TimeSpan:
          return (object)new TimeSpan(0L);
        case CustomTypeCode.Bytes:
        case CustomTypeCode.Chars:
        case CustomTypeCode.String:
        case CustomTypeCode.ByteNullable:
        case CustomTypeCode.BytesNullable:
        case CustomTypeCode.CharsNullable:
        case CustomTypeCode.DateTimeNullable:
        case CustomTypeCode.DecimalNullable:
        case CustomTypeCode.DoubleNullable:
        case CustomTypeCode.Int16Nullable:
        case CustomTypeCode.Int32Nullable:
        case CustomTypeCode.Int64Nullable:
        case CustomTypeCode.SingleNullable:
        case CustomTypeCode.TimeSpanNullable:
        case CustomTypeCode.CharNullable:
        case CustomTypeCode.SByteNullable:
        case CustomTypeCode.UInt16Nullable:
        case CustomTypeCode.UInt32Nullable:
        case CustomTypeCode.UInt64Nullable:
          return (object)null;
        case CustomTypeCode.OracleBFile:
          return (object)OracleBFile.Null;
        case CustomTypeCode.OracleBinary:
          return (object)OracleBinary.Null;
        case CustomTypeCode.OracleBlob:
          return (object)OracleBlob.Null;
        case CustomTypeCode.OracleClob:
          return (object)OracleClob.Null;
        case CustomTypeCode.OracleDate:
          return (object)OracleDate.Null;
        case CustomTypeCode.OracleDecimal:
          return (object)OracleDecimal.Null;
        case CustomTypeCode.OracleIntervalDS:
          return (object)OracleIntervalDS.Null;
        case CustomTypeCode.OracleIntervalYM:
          return (object)OracleIntervalYM.Null;
        case CustomTypeCode.OracleRef:
          return (object)OracleRef.Null;
        case CustomTypeCode.OracleString:
          return (object)OracleString.Null;
        case CustomTypeCode.OracleTimeStamp:
          return (object)OracleTimeStamp.Null;
        case CustomTypeCode.OracleTimeStampLTZ:
          return (object)OracleTimeStampLTZ.Null;
        case CustomTypeCode.OracleTimeStampTZ:
          return (object)OracleTimeStampTZ.Null;
        case CustomTypeCode.OracleXmlType:
          return (object)OracleXmlType.Null;
        default:
          // Any code not listed above, such as UdtJsonVal, is rejected with message 50074.
          throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(50074));
      }
    }

    /// <summary>
    /// The value is fetched as a string under the UdtJsonVal code and written as a named property.
    /// A null string becomes a JSON null, as Utf8JsonWriter does.
    /// </summary>
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      string str = (string)this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteString(name, str);
    }

    /// <summary>
    /// Same conversion as above, written as an unnamed value, as used inside arrays.
    /// </summary>
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      string str = (string)this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteStringValue(str);
    }

    /// <summary>
    /// Checked in two steps. First come the generic tests: a status array entry marked Null, a null
    /// value or DBNull. Then, for Oracle provider codes, the struct's own IsNull is checked. For
    /// example, the OracleDecimal code with OracleDecimal.Null gives true. A value whose runtime
    /// type differs from the code, or any unlisted code such as Int32, counts as non-null.
    /// </summary>
    internal override bool IsNullCustomValue(
      OracleConnection conn,
      int attrIndex,
      object value,
      object udtStatusArray)
    {
      if (this.IsNullValue(attrIndex, value, udtStatusArray))
        return true;
      bool isNullCustomValue = false;
      switch (this.m_customTypeCode)
      {
        case CustomTypeCode.OracleBFile:
          if (value is OracleBFile)
          {
            isNullCustomValue = ((OracleBFile)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleBinary:
          if (value is OracleBinary)
          {
            isNullCustomValue = ((OracleBinary)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleBlob:
          if (value is OracleBlob)
          {
            isNullCustomValue = ((OracleBlob)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleClob:
          if (value is OracleClob)
          {
            isNullCustomValue = ((OracleClob)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleDate:
          if (value is OracleDate)
          {
            isNullCustomValue = ((OracleDate)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleDecimal:
          if (value is OracleDecimal)
          {
            isNullCustomValue = ((OracleDecimal)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleIntervalDS:
          if (value is OracleIntervalDS)
          {
            isNullCustomValue = ((OracleIntervalDS)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleIntervalYM:
          if (value is OracleIntervalYM)
          {
            isNullCustomValue = ((OracleIntervalYM)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleRef:
          if (value is OracleRef)
          {
            isNullCustomValue = ((OracleRef)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleString:
          if (value is OracleString)
          {
            isNullCustomValue = ((OracleString)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleTimeStamp:
          if (value is OracleTimeStamp)
          {
            isNullCustomValue = ((OracleTimeStamp)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleTimeStampLTZ:
          if (value is OracleTimeStampLTZ)
          {
            isNullCustomValue = ((OracleTimeStampLTZ)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleTimeStampTZ:
          if (value is OracleTimeStampTZ)
          {
            isNullCustomValue = ((OracleTimeStampTZ)value).IsNull;
            break;
          }
          break;
        case CustomTypeCode.OracleXmlType:
          if (value is OracleXmlType)
          {
            isNullCustomValue = ((OracleXmlType)value).IsNull;
            break;
          }
          break;
      }
      return isNullCustomValue;
    }

    /// <summary>
    /// Uses the stored custom type code for the conversion.
    /// </summary>
    internal object GetOracleValue(OracleConnection conn, object customValue)
    {
      return this.GetOracleValue(conn, this.m_customTypeCode, customValue);
    }

    /// <summary>
    /// A null element is written as the writer's null marker, and the writer's result is returned.
    /// </summary>
    internal override int PickleNull(UDTPickleContextWriter ctx)
    {
      return ctx.WriteElementNull();
    }

    /// <summary>
    /// Returns the sum of the writer's results. For example, 3 Oracle bytes give WriteLength(3)
    /// plus WriteData of those 3 bytes. The instance must be a UDTCustomBuiltInInst.
    /// </summary>
    internal override int Pickle(
      OracleConnection conn,
      UDTPickleContextWriter pickleCtxWriter,
      IUDTCustomInst builtInInst)
    {
      if (builtInInst.IsNull)
        return this.PickleNull(pickleCtxWriter);
      byte[] oracleBytes = ((UDTCustomBuiltInInst)builtInInst).OracleBytes;
      return pickleCtxWriter.WriteLength(oracleBytes.Length) + pickleCtxWriter.WriteData(oracleBytes);
    }

    /// <summary>
    /// Converts a .NET value to its Oracle form for the given code; CreateAttrInstance casts the
    /// result to a byte array.
    /// </summary>
    internal abstract object GetOracleValue(
      OracleConnection conn,
      CustomTypeCode customTypeCode,
      object customValue);
  }

  /// <summary>
  /// Root of all attribute types. It holds the database type code and the custom type code, and
  /// declares the read, write, null and JSON operations that each kind of type implements.
  /// </summary>
  internal abstract class UDTBasedType
  {
    /// <summary>
    /// Fixed at construction, unlike the custom type code, which can be changed through its
    /// property.
    /// </summary>
    internal UDTDbType m_udtDbType;
    /// <summary>
    /// Chooses the .NET representation used by the short GetCustomValue and GetNullCustomValue
    /// overloads; it holds the enum's default value until it is set.
    /// </summary>
    protected CustomTypeCode m_customTypeCode;

    protected UDTBasedType(UDTDbType typecode) => this.m_udtDbType = typecode;

    internal UDTDbType UDTTypeCode => this.m_udtDbType;

    internal virtual CustomTypeCode CustomTypeCode
    {
      get => this.m_customTypeCode;
      set => this.m_customTypeCode = value;
    }

    internal abstract bool IsUDTType { get; }

    internal abstract bool IsXmlType { get; }

    internal abstract bool IsSupportedAttributeType { get; }

    internal abstract bool MightHasResource { get; }

    internal abstract string FullTypeName { get; }

    internal abstract void ParseTypeInfo(OracleConnection conn, int index, UDTTDSReader tdsReader);

    internal abstract IUDTPickleInst CreateAttrInstance(OracleConnection conn, IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader);

    internal abstract IUDTPickleInst CreateAttrInstance(
      OracleConnection conn,
      IUDTPickleInst pickleInst,
      UDTPickleContextReader udtImageReader,
      byte lenFlags);

    internal abstract IUDTCustomInst CreateAttrInstance(
      OracleConnection conn,
      int attrIndex,
      object attrValue,
      object udtStatusArray);

    internal abstract IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst);

    /// <summary>
    /// A null attribute on the write side is represented by a null reference, not by an object.
    /// </summary>
    internal IUDTCustomInst CreateNullCustomInstance() => (IUDTCustomInst)null;

    internal abstract object GetNullCustomValue(OracleConnection conn, CustomTypeCode customTypeCode);

    /// <summary>
    /// Forwards with the stored custom type code.
    /// </summary>
    internal object GetNullCustomValue(OracleConnection conn)
    {
      return this.GetNullCustomValue(conn, this.m_customTypeCode);
    }

    internal abstract object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode, IUDTPickleInst udtInst);

    /// <summary>
    /// Forwards with the stored custom type code, so the code must be set before values are read.
    /// </summary>
    internal object GetCustomValue(OracleConnection conn, IUDTPickleInst udtInst)
    {
      return this.GetCustomValue(conn, this.m_customTypeCode, udtInst);
    }

    internal abstract void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst);

    internal abstract void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst);

    internal abstract bool IsNullCustomValue(
      OracleConnection conn,
      int attrIndex,
      object value,
      object udtStatusArray);

    /// <summary>
    /// The status array wins over the value. For example, statuses {NotNull, Null} with attrIndex 1
    /// give true even for a non-null value. An index past the array end, or an array that is not
    /// OracleUdtStatus[], is ignored, and only null or DBNull then count.
    /// </summary>
    internal bool IsNullValue(int attrIndex, object value, object udtStatusArray)
    {
      if (udtStatusArray != null && udtStatusArray is OracleUdtStatus[] statusArray && attrIndex < statusArray.Length && statusArray[attrIndex] == OracleUdtStatus.Null)
        return true;
      return value == null || value == DBNull.Value;
    }

    /// <summary>
    /// Writes a null marker and returns the writer's result.
    /// </summary>
    internal abstract int PickleNull(UDTPickleContextWriter ctx);

    /// <summary>
    /// Writes a non-null value or a null marker and returns the summed writer results.
    /// </summary>
    internal abstract int Pickle(OracleConnection conn, UDTPickleContextWriter pickleCtxWriter, IUDTCustomInst inst);
  }
}
