/*
 * Converts DATE attributes of a user-defined type between their pickled byte image and .NET
 * values. CreateFromTDS builds the descriptor and lets the inherited ParseTypeInfo read its type
 * info. GetCustomValue decodes the stored bytes into a DateTime or OracleDate, and both WriteJson
 * overloads reuse its DateTime result to write a JSON string. GetOracleValue goes the other way
 * and encodes a DateTime or OracleDate into bytes.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.TTC.Accessors;
using OracleInternal.UDT.Common;
using System.Text.Json;
using Oracle.ManagedDataAccess.Types;

namespace OracleInternal.UDT.Types
{
  class UDTDateType : UDTBuiltInFixedLenType
  {
    internal static UDTDateType CreateFromTDS(OracleConnection conn,
                                              UDTDbType typeCode,
                                              int index,
                                              UDTTDSReader tds)
    {
      UDTDateType retType = new UDTDateType(typeCode);
      retType.ParseTypeInfo(conn, index, tds);
      return retType;
    }
    static readonly string TypeName = UDTDbType.Date.ToString();
    private UDTDateType(UDTDbType typecode) : base(typecode, TypeName)
    {}

    /// <summary>
    /// Fixed size of a stored DATE image; MaxFixedBytesLength reports it and both conversion
    /// directions size their buffers with it.
    /// </summary>
    internal static readonly int MaxLength = 7;

    internal override int MaxFixedBytesLength
    { 
      get { return MaxLength; }
    }

    internal override object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
    {
      object retVal = null;

      byte[] valBuf = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;
      // A null byte buffer yields null for every requested code.
      if (valBuf == null)
        return retVal;

      switch (customTypeCode)
      {
        case CustomTypeCode.DateTime:
        case CustomTypeCode.DateTimeNullable:
        case CustomTypeCode.UdtJsonVal:
          // UdtJsonVal shares the DateTime decoding, which is why WriteJson can unbox the result
          // as DateTime.
          retVal = DateTimeConv.GetDateTime(valBuf, OracleDbType.Date, 0, -1);
          break;
        case CustomTypeCode.OracleDate:
          // Only PickleImageLength bytes are copied into a fresh 7-byte buffer, so the pickle's
          // own array is not handed to OracleDate and any bytes past the image stay zero.
          byte[] tmpVal = new byte[UDTDateType.MaxLength];
          System.Array.Copy(valBuf, tmpVal, udtInst.PickleImageLength);
          retVal = new OracleDate(tmpVal, false, 0, 7);
          break;
      }
      return retVal;
    } // GetCustomValue

    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      // Needs a non-null image: on a null buffer GetCustomValue returns null and this unboxing
      // cast throws.
      DateTime dat = (DateTime)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteString(name, dat);  
    }
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      DateTime dat = (DateTime)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteStringValue(dat);
    }

    internal override object GetOracleValue(OracleConnection conn, CustomTypeCode customTypeCode, Object customValue)
    {
      byte[] valBuf = null;
      
      // Any code not listed leaves valBuf null, and null is returned.
      switch(customTypeCode)
      {
        case CustomTypeCode.DateTime:
        case CustomTypeCode.DateTimeNullable:
          valBuf = new byte[UDTDateType.MaxLength];
          // Fills the freshly sized 7-byte buffer from the DateTime.
          TTCDateTimeAccessor.GetOracleDate(valBuf, (DateTime)customValue);
          break;
        case CustomTypeCode.OracleDate:
          valBuf = ((OracleDate)customValue).InternalByteRepresentation;
          break;
      }

      return valBuf;
    }
  }

}
