/*
 * Describes the built-in RAW type and moves its values between the pickled image and byte arrays,
 * nullable byte arrays, OracleBinary or base64 JSON. CreateFromTDS parses the declared length into
 * a display name. The two CreateAttrInstance overloads and CreateNullPickleInstance reuse a
 * segment instance they are given or else create one. GetCustomValue reads an instance's image
 * bytes in the requested .NET form, both WriteJson overloads build on it, and GetOracleValue turns
 * a .NET value back into bytes.
 */
using System;
using System.Text.Json;
using Oracle.ManagedDataAccess.Types;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.UDT.Common;

namespace OracleInternal.UDT.Types
{
  #region UDTRawType - Buit-in RAW datatype

  internal class UDTRawType : UDTBuiltInType
  {
    #region Public Static Methods

    internal static UDTRawType CreateFromTDS(OracleConnection conn, int index, UDTTDSReader tds)
    {
      UDTRawType udtType = new UDTRawType();

      udtType.ParseTypeInfo(conn, index, tds);
      return udtType;
    }
    #endregion Public Static Methods

    #region Private Variables

    /// <summary>
    /// Declared RAW length read from the descriptor; in this class it only feeds the type name.
    /// </summary>
    private int m_length;

    #endregion Private Variables

    #region Constructor

    private UDTRawType()
      : base(UDTDbType.Raw)
    {
    }

    #endregion Constructor

    #region Internal Methods

    internal override void  ParseTypeInfo(OracleConnection conn, int index, 
      UDTTDSReader tdsReader)
    {
      base.ParseTypeInfo(conn, index, tdsReader);
      // This is read after the base class has consumed its own part of the descriptor. A length of
      // 16 gives the name "Raw(16)".
      m_length = tdsReader.ReadUB2();
      m_typeName = string.Format("{0}({1})", UDTDbType.Raw.ToString(), m_length);
    }

    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn, 
                                                        IUDTPickleInst pickleInst, 
                                                        UDTPickleContextReader udtImageReader)
    {
      // An instance that is passed in is reset from the reader and returned instead of allocating
      // a new one. It must be a UDTPickleBuiltInSegmentInst, or the cast throws
      // InvalidCastException.
      if (pickleInst != null)
      {
        ((UDTPickleBuiltInSegmentInst)pickleInst).Initialize(udtImageReader);
        return pickleInst;
      }
       
      return UDTPickleBuiltInSegmentInst.Create(conn, (UDTBasedType)this, udtImageReader);
    }

    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn, 
                                                        IUDTPickleInst pickleInst, 
                                                        UDTPickleContextReader udtImageReader, 
                                                        byte lenFlags)
    {
      // Same reuse rule as the other overload, with lenFlags passed through to the instance.
      if (pickleInst != null)
      {
        ((UDTPickleBuiltInSegmentInst)pickleInst).Initialize(udtImageReader, lenFlags);
        return pickleInst;
      }

      return UDTPickleBuiltInSegmentInst.Create(conn, (UDTBasedType)this, udtImageReader, lenFlags);
    }

    internal override IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst)
    {
      // An instance that is passed in is marked null in place; otherwise a new segment instance
      // bound to this type stands for the null.
      if (pickleInst != null)
      {
        pickleInst.InitializePickleNull();
        return pickleInst;
      }
       
      return new UDTPickleBuiltInSegmentInst(this);
    }

    internal override object GetCustomValue(OracleConnection conn, 
                                            CustomTypeCode customTypeCode, 
                                            IUDTPickleInst udtInst)
    {
      // The handled codes read PickleImageLength bytes from the instance's image reader, with
      // UdtJsonVal capped below. Any other code reads nothing and returns null.
      UDTPickleContextReader reader = ((UDTPickleBuiltInSegmentInst)udtInst).ImageReader;
      int length = udtInst.PickleImageLength;
      object val = null;

      switch (customTypeCode)
      {
        case CustomTypeCode.Bytes:
        case CustomTypeCode.BytesNullable:
          val = reader.ReadBytes(length);
          if (customTypeCode == CustomTypeCode.BytesNullable)
            val = UDTBuiltInType.ConvertBytesToNullableBytes((byte[])val);
          break;
        
        case CustomTypeCode.UdtJsonVal:    
          // if byte value is larger than Maxjsonlength, only read chars up to maxjsonlength so we don't error with memory overflow exception
          if (length > UDTInst.MaxJsonLength) 
            val = reader.ReadBytes((int)UDTInst.MaxJsonLength); 
          else
            val = reader.ReadBytes(length);
          break;

        case CustomTypeCode.OracleBinary:
          val = new OracleBinary(reader.ReadBytes(length), false);
          break;
      }
      return val;
    }
    internal override void WriteJson(OracleConnection conn,Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      // The bytes come from the UdtJsonVal path, so a value longer than MaxJsonLength is encoded
      // truncated. This overload writes a named property; the other writes a bare value.
      byte[] value = (byte[]) this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteBase64String(name, value);
    }
    internal override void WriteJson(OracleConnection conn,Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      byte[] value = (byte[]) this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteBase64StringValue(value);
    }
    /// <summary>
    /// This reverses GetCustomValue by casting the value to the form its code implies, so a value
    /// of the wrong runtime type throws InvalidCastException. Any other code, UdtJsonVal included,
    /// returns null.
    /// </summary>
    internal override object GetOracleValue(OracleConnection conn, 
                                            CustomTypeCode customTypeCode, 
                                            object customValue)
    {
      byte[] val = null;

      switch (customTypeCode)
      {
        case CustomTypeCode.Bytes:
          val = (byte[])customValue;
          break;
        case CustomTypeCode.BytesNullable:
          val = UDTBuiltInType.ConvertNullableBytesToBytes((Nullable<byte>[]) customValue);
          break;
        case CustomTypeCode.OracleBinary:
          val = ((OracleBinary)customValue).Value;
          break;
      }

      return val;
    }
    #endregion Internal Methods
  }

  #endregion UDT_Raw
}
