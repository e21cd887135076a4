/*
 * Converts BINARY_DOUBLE attributes of user-defined types between their pickled byte form and .NET
 * values. CreateFromTDS builds the type descriptor by reading its type info from the TDS stream.
 * GetCustomValue decodes an instance's bytes into a double and converts it to the .NET or Oracle
 * type that the custom type code names; both WriteJson overloads reuse it with UdtJsonVal to emit
 * a JSON number. GetOracleValue runs the other way: it converts the supplied value to double and
 * encodes it in canonical byte form, returning null for any code it does not handle.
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
  internal class UDTBDoubleType : UDTBuiltInFixedLenType
  {
    /// <summary>
    /// Enum ToString yields the member name, so the descriptor is labelled BinaryDouble.
    /// </summary>
    private static readonly string TypeName = UDTDbType.BinaryDouble.ToString();
    /// <summary>
    /// The fixed encoded size comes from the wire accessor, so the descriptor and the accessor
    /// agree on how many bytes a value takes; MaxFixedBytesLength reports it.
    /// </summary>
    internal static readonly int MaxBytesLength = TTCBinaryDoubleAccessor.BINARY_DOUBLE_MAX_LENGTH;

    /// <summary>
    /// The constructor is private and sets no type info, so this factory is how a usable descriptor
    /// is made: it creates the object first and then lets the inherited ParseTypeInfo read entry
    /// index from the reader.
    /// </summary>
    internal static UDTBDoubleType CreateFromTDS(OracleConnection conn, int index,
      UDTTDSReader tds)
    {

      UDTBDoubleType bDoubleType = new UDTBDoubleType();

      bDoubleType.ParseTypeInfo(conn, index, tds);

      return bDoubleType;
    }

    private UDTBDoubleType() : base(UDTDbType.BinaryDouble, TypeName)
    {
    }

    internal override int MaxFixedBytesLength
    {
      get { return MaxBytesLength; }
    }

    internal override object GetCustomValue(OracleConnection conn,
  CustomTypeCode customTypeCode,
  IUDTPickleInst udtInst)
    {
      // The instance is cast without a check, so udtInst must be a UDTPickleBuiltInBytesInst or an
      // InvalidCastException is thrown.
      byte[] bytes = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;
      object customValue = null;

      // The bytes are decoded once, before the switch, for every type code, including the codes
      // that end up returning null.
      double value = TTCBinaryDoubleAccessor.GetDoubleFromByteArray(bytes, 0);

      // Casts to integral types truncate toward zero, so a stored 3.9 yields 3 and -2.7 yields -2.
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
          {
            customValue = (float)value;
            break;
          }
        case CustomTypeCode.Double:
        case CustomTypeCode.DoubleNullable:
        // UdtJsonVal has to return a boxed double because both WriteJson overloads unbox the
        // result with a double cast; boxing any other type here would make them throw
        // InvalidCastException.
        case CustomTypeCode.UdtJsonVal:
          {
            customValue = value;
            break;
          }
        case CustomTypeCode.Decimal:
        case CustomTypeCode.DecimalNullable:
          {
            // Converting a double to decimal throws OverflowException for NaN, for infinity and
            // for magnitudes beyond the decimal range.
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
      // The overload with a name writes a named property, and the overload below writes a bare
      // value such as an array element; both share GetCustomValue's decoding.
      double dValue =
        (double)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteNumber(name, dValue);
    }

    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer,
      IUDTPickleInst udtInst)
    {

      double dValue =
        (double)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteNumberValue(dValue);
    }


    /// <summary>
    /// customValue must be a non-null boxed value of the exact type its code names, because each
    /// case unboxes it with a direct cast; a boxed Int32 passed with the Int64 code throws
    /// InvalidCastException.
    /// </summary>
    internal override object GetOracleValue(OracleConnection conn,
      CustomTypeCode customTypeCode, object customValue)
    {
      byte[] oraBinaryDouble;

      // Each branch converts to double before encoding. Byte through UInt32 convert exactly, but
      // Int64 and UInt64 values above 2^53 are rounded, so 9007199254740993 is stored as
      // 9007199254740992.
      switch (customTypeCode)
      {
        case CustomTypeCode.Byte:
        case CustomTypeCode.ByteNullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((byte)customValue));
            break;
          }
        case CustomTypeCode.SByte:
        case CustomTypeCode.SByteNullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((sbyte)customValue));
            break;
          }
        case CustomTypeCode.Int16:
        case CustomTypeCode.Int16Nullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((Int16)customValue));
            break;
          }
        case CustomTypeCode.UInt16:
        case CustomTypeCode.UInt16Nullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((UInt16)customValue));
            break;
          }
        case CustomTypeCode.Int32:
        case CustomTypeCode.Int32Nullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((Int32)customValue));
            break;
          }
        case CustomTypeCode.UInt32:
        case CustomTypeCode.UInt32Nullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((UInt32)customValue));
            break;
          }
        case CustomTypeCode.Int64:
        case CustomTypeCode.Int64Nullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((Int64)customValue));
            break;
          }
        case CustomTypeCode.UInt64:
        case CustomTypeCode.UInt64Nullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((UInt64)customValue));
            break;
          }
        case CustomTypeCode.Single:
        case CustomTypeCode.SingleNullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((float)customValue));
            break;
          }
        case CustomTypeCode.Double:
        case CustomTypeCode.DoubleNullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes((double)customValue);
            break;
          }
        case CustomTypeCode.Decimal:
        case CustomTypeCode.DecimalNullable:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(Convert.ToDouble((decimal)customValue));
            break;
          }
        case CustomTypeCode.OracleDecimal:
          {
            oraBinaryDouble = TTCBinaryDoubleAccessor.DoubleToCanonicalFormatBytes(((OracleDecimal)customValue).ToDouble());

            break;
          }
        default:
          {
            // An unhandled code yields a null byte array instead of an exception.
            oraBinaryDouble = null;
            break;
          }
      }

      return oraBinaryDouble;
    }
  }

}
