/*
 * Handles FLOAT attributes of a user-defined type. CreateFromTDS constructs the instance and then
 * calls ParseTypeInfo, which reads the precision and only then sets the type name. Decoding first
 * turns the pickled bytes into a single float and then casts it to the requested .NET or Oracle
 * numeric type. Encoding wraps any supported .NET number in an OracleDecimal and stores its
 * internal bytes. The WriteJson overloads go through GetCustomValue with UdtJsonVal and write the
 * float as a JSON number.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.UDT.Common;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
  class UDTFloatType : UDTBuiltInFixedLenType
  {
    internal static UDTFloatType CreateFromTDS(OracleConnection conn,
                                               int index,
                                               UDTTDSReader tds)
    {
      UDTFloatType retType = new UDTFloatType();
      retType.ParseTypeInfo(conn, index, tds);
      return retType;
    }

    /// <summary>
    /// Substituted when the descriptor carries precision zero; because m_precision is a byte, the
    /// &lt;= 0 test can only match 0.
    /// </summary>
    const int DefaultPrecision = 126;
    byte m_precision;

    /// <summary>
    /// Largest stored image, reported through MaxFixedBytesLength.
    /// </summary>
    internal static readonly int MaxBytesLength = 22;
    internal override int MaxFixedBytesLength
    { 
      get {  return MaxBytesLength; }
    }

    protected UDTFloatType() 
      : base(UDTDbType.Float)
    { }

    /// <summary>
    /// Replaces the base parsing: it consumes exactly one precision byte, so the stream position
    /// after this call depends on that single read. The name becomes Float(126) when the byte is
    /// zero, or Float(63) for 63.
    /// </summary>
    internal override void ParseTypeInfo(OracleConnection conn, int index, UDTTDSReader tdsReader)
    {
      m_precision = tdsReader.ReadByte();
      if (m_precision <= 0)
        m_precision = DefaultPrecision;

      m_typeName = String.Format("{0}({1})", UDTDbType.Float, m_precision);
    }

    internal override object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
    {
      byte[] valBuf = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;
      object retVal = null;

      // Every target starts from this float, so values pass through single precision even for
      // Double, Decimal or OracleDecimal. For example, an image holding 16777217 comes back as
      // 16777216. The casts below truncate toward zero, so 2.9 becomes 2 for integer targets.
      // There is no null check here, and the conversion runs even for codes that end in the
      // default branch.
      float fVal = OracleInternal.Common.HelperClass.GetFloat(valBuf, 0, udtInst.PickleImageLength);
      switch (customTypeCode)
      {
        case CustomTypeCode.Byte:
        case CustomTypeCode.ByteNullable:
          retVal = (byte)fVal;
          break;
        case CustomTypeCode.SByte:
        case CustomTypeCode.SByteNullable:
          retVal = (sbyte)fVal;
          break;
        case CustomTypeCode.Int16:
        case CustomTypeCode.Int16Nullable:
          retVal = (Int16)fVal;
          break;
        case CustomTypeCode.UInt16:
        case CustomTypeCode.UInt16Nullable:
          retVal = (UInt16)fVal;
          break;        
        case CustomTypeCode.Int32:
        case CustomTypeCode.Int32Nullable:
          retVal = (Int32)fVal;
          break;
        case CustomTypeCode.UInt32:
        case CustomTypeCode.UInt32Nullable:
          retVal = (UInt32)fVal;
          break;
        case CustomTypeCode.Int64:
        case CustomTypeCode.Int64Nullable:
          retVal = (Int64)fVal;
          break;
        case CustomTypeCode.UInt64:
        case CustomTypeCode.UInt64Nullable:
          retVal = (UInt64)fVal;
          break;
        case CustomTypeCode.Single:
        case CustomTypeCode.SingleNullable:
        case CustomTypeCode.UdtJsonVal:
          retVal = fVal;
          break;
        case CustomTypeCode.Double:
        case CustomTypeCode.DoubleNullable:
          retVal = (Double)fVal;
          break;
        case CustomTypeCode.Decimal:
        case CustomTypeCode.DecimalNullable:
          retVal = (Decimal)fVal;
          break;
        case CustomTypeCode.OracleDecimal:
          retVal = new OracleDecimal(fVal);
          break;
        // Unsupported codes yield null.
        default:
          retVal = null;
          break;
      }
      return retVal;
    }

    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      // UdtJsonVal returns the boxed float itself, so this unboxing cast matches.
      float flo = (float)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteNumber(name, flo);
    }
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      float flo = (float)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteNumberValue(flo);
    }

    /// <summary>
    /// Each numeric input is wrapped in an OracleDecimal and passed through SetPrecisionNoRound
    /// with the same argument 7, and the resulting internal bytes are returned. Unlisted codes
    /// return null. Each cast unboxes customValue, so the boxed type must match the code exactly;
    /// for example, a boxed Int32 sent with the Byte code throws InvalidCastException.
    /// </summary>
    internal override object GetOracleValue(OracleConnection conn, CustomTypeCode customTypeCode, object customValue)
    {
      byte[] retBuf = null;

      switch (customTypeCode)
      {
        case CustomTypeCode.Byte:
        case CustomTypeCode.ByteNullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((byte)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.SByte:
        case CustomTypeCode.SByteNullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((SByte)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.Int16:
        case CustomTypeCode.Int16Nullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((Int16)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.UInt16:
        case CustomTypeCode.UInt16Nullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((UInt16)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.Int32:
        case CustomTypeCode.Int32Nullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((Int32)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.UInt32:
        case CustomTypeCode.UInt32Nullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((UInt32)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.Int64:
        case CustomTypeCode.Int64Nullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((Int64)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.UInt64:
        case CustomTypeCode.UInt64Nullable:
          // The UInt64 value goes through Double first, so values above 2^53 lose exactness before
          // wrapping; for example, 2^53+1 arrives as 2^53.
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((Double)(UInt64)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.Single:
        case CustomTypeCode.SingleNullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((Single)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.Double:
        case CustomTypeCode.DoubleNullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((Double)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.Decimal:
        case CustomTypeCode.DecimalNullable:
          retBuf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((Decimal)customValue), 7).InternalByteRepresentation;
          break;
        case CustomTypeCode.OracleDecimal:
          retBuf = OracleDecimal.SetPrecisionNoRound((OracleDecimal)customValue, 7).InternalByteRepresentation;
          break;
      }

      return retBuf;
    }
  }

}
