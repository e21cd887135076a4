/*
 * Converts BINARY_FLOAT attributes of user-defined types between their pickled byte form and .NET
 * values. CreateFromTDS builds the descriptor from TDS type info. GetCustomValue decodes an
 * instance's bytes into a float and converts it to the type that the custom type code asks for.
 * Both WriteJson overloads call it with UdtJsonVal and write the float as a JSON number.
 * GetOracleValue turns a supplied .NET or OracleDecimal value into a float and encodes it in
 * canonical bytes, returning null for codes it does not handle.
 */
#region Using

using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.UDT.Common;
using OracleInternal.TTC.Accessors;
using Utf8JsonWriter = System.Text.Json.Utf8JsonWriter;

#endregion

namespace OracleInternal.UDT.Types
{
  internal class UDTBFloatType : UDTBuiltInFixedLenType
  {
    /// <summary>
    /// Enum ToString yields the member name, so the descriptor is labelled BinaryFloat.
    /// </summary>
    private static readonly string TypeName = UDTDbType.BinaryFloat.ToString();
    /// <summary>
    /// The fixed encoded size is taken from the wire accessor, so the descriptor's
    /// MaxFixedBytesLength matches what the accessor reads and writes.
    /// </summary>
    internal static readonly int MaxLength = TTCBinaryFloatAccessor.BINARY_FLOAT_MAX_LENGTH;

    /// <summary>
    /// The private constructor sets no type info, so this factory creates the instance first and
    /// then has the inherited ParseTypeInfo fill it from entry index of the reader.
    /// </summary>
    internal static UDTBFloatType CreateFromTDS(OracleConnection conn, int index, 
      UDTTDSReader tds)
    {

      UDTBFloatType bFloatType = new UDTBFloatType();

      bFloatType.ParseTypeInfo(conn, index, tds);

      return bFloatType;
    }

    private UDTBFloatType() : base(UDTDbType.BinaryFloat, TypeName)
    {
    }

    internal override int MaxFixedBytesLength
    {
      get { return MaxLength; }
    }

    internal override object GetCustomValue(OracleConnection conn,
  CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
    {
      // The unchecked cast requires udtInst to be a UDTPickleBuiltInBytesInst; any other instance
      // type throws InvalidCastException.
      byte[] bytes = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;
      object customValue = null;

      // The bytes are decoded before the switch, so this runs even for codes that fall to the
      // default and return null.
      float value = TTCBinaryFloatAccessor.GetFloatFromByteArray(bytes, 0);

      // Integral casts truncate toward zero, so a stored 7.8f gives 7 and -1.5f gives -1.
      switch (customTypeCode)
      {
        case CustomTypeCode.Byte:
        case CustomTypeCode.ByteNullable:
          {
            customValue = (byte)value;
            break;
          }
        case CustomTypeCode.SByte:
        case CustomTypeCode.SByteNullable:
          {
            customValue = (sbyte)value;
            break;
          }
        case CustomTypeCode.Int16:
        case CustomTypeCode.Int16Nullable:
          {
            customValue = (Int16)value;
            break;
          }
        case CustomTypeCode.UInt16:
        case CustomTypeCode.UInt16Nullable:
          {
            customValue = (UInt16)value;
            break;
          }
        case CustomTypeCode.Int32:
        case CustomTypeCode.Int32Nullable:
          {
            customValue = (Int32)value;
            break;
          }
        case CustomTypeCode.UInt32:
        case CustomTypeCode.UInt32Nullable:
          {
            customValue = (UInt32)value;
            break;
          }
        case CustomTypeCode.Int64:
        case CustomTypeCode.Int64Nullable:
          {
            customValue = (Int64)value;
            break;
          }
        case CustomTypeCode.UInt64:
        case CustomTypeCode.UInt64Nullable:
          {
            customValue = (UInt64)value;
            break;
          }
        case CustomTypeCode.Single:
        case CustomTypeCode.SingleNullable:
        // UdtJsonVal must stay with Single because both WriteJson overloads unbox the result with
        // a float cast; returning a boxed double for it would throw InvalidCastException there.
        case CustomTypeCode.UdtJsonVal:
          {
            customValue = value;
            break;
          }
        case CustomTypeCode.Double:
        case CustomTypeCode.DoubleNullable:
          {
            // Widening keeps the float's binary value, not its decimal spelling, so a stored 0.1f
            // comes back as about 0.100000001490116.
            customValue = (double)value;
            break;
          }
        case CustomTypeCode.Decimal:
        case CustomTypeCode.DecimalNullable:
          {
            // Converting a float to decimal throws OverflowException for NaN, for infinity and for
            // values beyond the decimal range.
            customValue = (decimal)value;
            break;
          }
        case CustomTypeCode.OracleDecimal:
          {
            customValue = new OracleDecimal(value);
            break;
          }
        default:
          {
            customValue = null;
            break;
          }
      }

      return customValue;
    }

    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name,
  IUDTPickleInst udtInst)
    {
      // Uses the same decoding path as typed reads. This overload writes a named property, and the
      // next one writes a bare value.
      float fValue =
        (float)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteNumber(name, fValue);
    }

    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer,
      IUDTPickleInst udtInst)
    {

      float fValue =
        (float)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteNumberValue(fValue);
    }


    /// <summary>
    /// customValue must be a non-null boxed value of exactly the type its code names, since each
    /// case unboxes it with a direct cast; a mismatch such as a boxed Int16 under the Int32 code
    /// throws InvalidCastException.
    /// </summary>
    internal override object GetOracleValue(OracleConnection conn,
      CustomTypeCode customTypeCode, object customValue)
    {
      byte[] oraBinaryFloat;

      // Every branch narrows to float before encoding. Integers above 2^24 lose precision, so an
      // Int32 of 16777217 is stored as 16777216. Double and decimal inputs are rounded to the
      // nearest float, so a double 0.1 is stored as the float 0.1f.
      switch (customTypeCode)
      {
        case CustomTypeCode.Byte:
        case CustomTypeCode.ByteNullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((byte)customValue));
            break;
          }
        case CustomTypeCode.SByte:
        case CustomTypeCode.SByteNullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((sbyte)customValue));
            break;
          }
        case CustomTypeCode.Int16:
        case CustomTypeCode.Int16Nullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((Int16)customValue));
            break;
          }
        case CustomTypeCode.UInt16:
        case CustomTypeCode.UInt16Nullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((UInt16)customValue));
            break;
          }
        case CustomTypeCode.Int32:
        case CustomTypeCode.Int32Nullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((Int32)customValue));
            break;
          }
        case CustomTypeCode.UInt32:
        case CustomTypeCode.UInt32Nullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((UInt32)customValue));
            break;
          }
        case CustomTypeCode.Int64:
        case CustomTypeCode.Int64Nullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((Int64)customValue));
            break;
          }
        case CustomTypeCode.UInt64:
        case CustomTypeCode.UInt64Nullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((UInt64)customValue));
            break;
          }
        case CustomTypeCode.Single:
        case CustomTypeCode.SingleNullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes((float)customValue);
            break;
          }
        case CustomTypeCode.Double:
        case CustomTypeCode.DoubleNullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((double)customValue));
            break;
          }
        case CustomTypeCode.Decimal:
        case CustomTypeCode.DecimalNullable:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(Convert.ToSingle((decimal)customValue));
            break;
          }
        case CustomTypeCode.OracleDecimal:
          {
            oraBinaryFloat = TTCBinaryFloatAccessor.FloatToCanonicalFormatBytes(((OracleDecimal)customValue).ToSingle());

            break;
          }
        default:
          {
            // An unhandled code yields a null byte array instead of an exception.
            oraBinaryFloat = null;
            break;
          }
      }

      return oraBinaryFloat;
    }
  }

}
