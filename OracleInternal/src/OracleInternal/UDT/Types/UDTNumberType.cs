/*
 * Represents a NUMBER attribute inside a user-defined type. ParseTypeInfo reads precision and
 * scale from the type descriptor and builds the type name. GetCustomValue decodes the pickled
 * number bytes into a requested .NET numeric type, and GetOracleValue encodes such a value back
 * into bytes. WriteNumberToJson picks the narrowest .NET type the precision and scale allow and
 * writes the number to JSON through that type. m_precision and m_scale hold sentinels until
 * ParseTypeInfo runs, so JSON output and the decimal write path depend on it having been called
 * first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using OracleInternal.Common;
using OracleInternal.Network;
using OracleInternal.SqlAndPlsqlParser;
using OracleInternal.Services;
using OracleInternal.ConnectionPool;
using OracleInternal.ServiceObjects;
using Oracle.ManagedDataAccess.Client;
using System.Text.Json;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Core;
namespace OracleInternal.UDT.Types
{
    internal class UDTNumberType : UDTBuiltInFixedLenType
    {
        /// <summary>
        /// Returned as MaxFixedBytesLength, the fixed upper bound on this attribute's byte image.
        /// </summary>
        internal static readonly int MaxBytesLength = 22;

        internal static readonly byte MaxPrecision = OracleDecimal.MaxPrecision;

        /// <summary>
        /// Sentinel for "precision not specified"; GetOracleValue skips precision handling for
        /// decimals while it holds.
        /// </summary>
        internal static readonly byte InvalidPrecision = 100;

        /// <summary>
        /// Sentinel for "scale not specified". It lies outside the sbyte range -128..127, so it can
        /// never equal a scale read by ParseTypeInfo.
        /// </summary>
        internal static readonly int InvalidScale = 129;

        /// <summary>
        /// The constructor is protected, so instances come from here with precision, scale and type
        /// name already parsed from the reader.
        /// </summary>
        internal static UDTNumberType CreateFromTDS(OracleConnection conn, OracleInternal.UDT.Common.UDTDbType typeCode, int index, OracleInternal.UDT.Common.UDTTDSReader tds)
        {
            UDTNumberType numType = new UDTNumberType(typeCode);
            numType.ParseTypeInfo(conn, index, tds);
            return numType;
        }

        /// <summary>
        /// Keeps the sentinel until ParseTypeInfo overwrites it.
        /// </summary>
        internal byte m_precision = InvalidPrecision;

        internal int m_scale = InvalidScale;
        protected UDTNumberType(OracleInternal.UDT.Common.UDTDbType typecode) : base(typecode)
        {
        }
        internal override int MaxFixedBytesLength
        {
            get
            {
                return UDTNumberType.MaxBytesLength;
            }
        }
        internal override void ParseTypeInfo(OracleConnection conn, int index, OracleInternal.UDT.Common.UDTTDSReader tdsReader)
        {
            // The two descriptor bytes are read in order: precision first, then scale.
            m_precision = tdsReader.ReadByte();
            byte scal = tdsReader.ReadByte();
            // The scale byte is reinterpreted as signed, so a raw byte of 129 becomes -127 and 254
            // becomes -2.
            m_scale = (sbyte)scal;
            // Precision 0 with scale -127 maps both fields to the sentinels, so GetOracleValue
            // stores decimals without precision or scale conversion.
            if (m_precision == 0 && m_scale == -127)
            {
                m_precision = UDTNumberType.InvalidPrecision;
                m_scale = UDTNumberType.InvalidScale;
            }

            // Precision 0 with scale 0 becomes MaxPrecision while scale stays 0.
            if (m_precision == 0 && m_scale == 0)
                m_precision = UDTNumberType.MaxPrecision;
            // For example, precision 10 and scale 2 give the type code name followed by "(10,2)";
            // the sentinel case gives "(100,129)".
            m_typeName = String.Format("{0}({1},{2})", 
                m_udtDbType.ToString(), m_precision, m_scale);
        }
        internal override object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
        {
            // The instance must be a UDTPickleBuiltInBytesInst, otherwise the cast throws; only
            // the first PickleImageLength bytes are decoded.
            byte[] bytes = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;
            object ret = null;
            switch (customTypeCode)
            {
                case CustomTypeCode.Byte:
                case CustomTypeCode.ByteNullable:
                    {
                        // Narrow types decode as int and are range-checked, so 300 requested as
                        // Byte throws InvalidCastException instead of wrapping.
                        int iRet1 = HelperClass.GetInt(bytes, 0, udtInst.PickleImageLength);
                        if (iRet1 > Byte.MaxValue || iRet1 < Byte.MinValue)
                            throw new InvalidCastException();
                        ret = (Byte)iRet1;
                    }
                    break;

                case CustomTypeCode.SByte:
                case CustomTypeCode.SByteNullable:
                    {
                        int iRet1 = HelperClass.GetInt(bytes, 0, udtInst.PickleImageLength);
                        if (iRet1 > SByte.MaxValue || iRet1 < SByte.MinValue)
                            throw new InvalidCastException();
                        ret = (SByte)iRet1;
                    }
                    break;

                case CustomTypeCode.Int16:
                case CustomTypeCode.Int16Nullable:
                    {
                        int iRet1 = HelperClass.GetInt(bytes, 0, udtInst.PickleImageLength);
                        if (iRet1 > Int16.MaxValue || iRet1 < Int16.MinValue)
                            throw new InvalidCastException();
                        ret = (Int16)iRet1;
                    }
                    break;

                case CustomTypeCode.UInt16:
                case CustomTypeCode.UInt16Nullable:
                    {
                        int iRet1 = HelperClass.GetInt(bytes, 0, udtInst.PickleImageLength);
                        if (iRet1 > UInt16.MaxValue || iRet1 < 0)
                            throw new InvalidCastException();
                        ret = (UInt16)iRet1;
                    }
                    break;

                case CustomTypeCode.Int32:
                case CustomTypeCode.Int32Nullable:
                    // No range check here; any limit handling happens inside GetInt itself.
                    ret = HelperClass.GetInt(bytes, 0, udtInst.PickleImageLength);
                    break;

                case CustomTypeCode.UInt32:
                case CustomTypeCode.UInt32Nullable:
                    {
                        // Decoded as long because unsigned values such as 4000000000 exceed
                        // Int32.MaxValue.
                        Int64 iRet1 = HelperClass.GetLong(bytes, 0, udtInst.PickleImageLength);
                        if (iRet1 > UInt32.MaxValue || iRet1 < 0)
                            throw new InvalidCastException();
                        ret = (UInt32)iRet1;
                    }
                    break;

                case CustomTypeCode.Int64:
                case CustomTypeCode.Int64Nullable:
                    ret = HelperClass.GetLong(bytes, 0, udtInst.PickleImageLength);
                    break;

                case CustomTypeCode.UInt64:
                case CustomTypeCode.UInt64Nullable:
                    {
                        // Decoded as decimal because values above Int64.MaxValue do not fit in
                        // long; false is passed as the fourth argument.
                        decimal iRet1 = DecimalConv.GetDecimal(bytes, 0, udtInst.PickleImageLength, false);
                        if (iRet1 > UInt64.MaxValue || iRet1 < 0)
                            throw new InvalidCastException();
                        ret = (UInt64)iRet1;
                    }
                    break;

                case CustomTypeCode.Single:
                case CustomTypeCode.SingleNullable:
                    ret = HelperClass.GetFloat(bytes, 0, udtInst.PickleImageLength);
                    break;

                case CustomTypeCode.Double:
                case CustomTypeCode.DoubleNullable:
                    ret = HelperClass.GetDouble(bytes, 0, udtInst.PickleImageLength);
                    break;

                case CustomTypeCode.Decimal:
                case CustomTypeCode.DecimalNullable:
                    // The fourth argument comes from the instance's
                    // m_bSuppressGetDecimalInvalidCastException flag, unlike the UInt64 path,
                    // which passes false.
                    ret = DecimalConv.GetDecimal(bytes, 0, udtInst.PickleImageLength,
                        ((UDTPickleBuiltInBytesInst)udtInst).m_bSuppressGetDecimalInvalidCastException);
                    break;

                case CustomTypeCode.OracleDecimal:
                    // OracleDecimal receives its own array trimmed to PickleImageLength, so it
                    // does not share storage with the instance.
                    byte[] bytearray = new byte[udtInst.PickleImageLength];
                    Array.Copy(bytes, bytearray, udtInst.PickleImageLength);
                    ret = new OracleDecimal(bytearray, false);
                    break;

                // Any other code yields null; WriteNumberToJson only requests codes handled above.
                default:
                    ret = null;
                    break;

            }
            return ret;
        }

        internal void WriteNumberToJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
        {
            // With scale ≤ 0, precision minus scale is the count of integer digits. NUMBER(9,0)
            // gives 9 and NUMBER(5,-3) gives 8, both under 10, so they are written as int.
            if (m_scale <= 0 && m_precision - m_scale < 10)
            {
                // The unboxing cast needs GetCustomValue to return exactly an int, which the Int32
                // case does.
                int value = (int)GetCustomValue(conn, CustomTypeCode.Int32, udtInst);
                // A null or empty name writes a bare value, as for an array element; otherwise a
                // named property is written.
                if (string.IsNullOrEmpty(name))
                {
                    writer.WriteNumberValue(value);
                }
                else
                {
                    writer.WriteNumber(name, value);
                }
                return;
            }
            // Up to 18 integer digits fit in long, e.g. NUMBER(18,0) or NUMBER(15,-3).
            if (m_scale <= 0 && m_precision - m_scale < 19)
            {
                long value = (long)GetCustomValue(conn, CustomTypeCode.Int64, udtInst);
                if (string.IsNullOrEmpty(name))
                {
                    writer.WriteNumberValue(value);
                }
                else
                {
                    writer.WriteNumber(name, value);
                }
                return;
            }
            // Fewer than 8 significant digits goes to float when the integer digits stay within 38
            // or the positive scale is at most 44, e.g. NUMBER(7,2).
            if (m_precision < 8 && ((m_scale <= 0 && m_precision - m_scale <= 38) || (m_scale > 0 && m_scale <= 44)))
            {
                float value = (float)GetCustomValue(conn, CustomTypeCode.Single, udtInst);
                if (string.IsNullOrEmpty(name))
                {
                    writer.WriteNumberValue(value);
                }
                else
                {
                    writer.WriteNumber(name, value);
                }
                return;
            }
            // Remaining cases with fewer than 16 digits, e.g. NUMBER(12,4), are written as double.
            if (m_precision < 16)
            {
                double value = (double)GetCustomValue(conn, CustomTypeCode.Double, udtInst);
                if (string.IsNullOrEmpty(name))
                {
                    writer.WriteNumberValue(value);
                }
                else
                {
                    writer.WriteNumber(name, value);
                }
                return;
            }
            {
                // Everything else falls through to decimal, including NUMBER(20,5) and the
                // sentinel pair (100,129), since 100 fails every earlier test.
                decimal value = (decimal)GetCustomValue(conn, CustomTypeCode.Decimal, udtInst);
                if (string.IsNullOrEmpty(name))
                {
                    writer.WriteNumberValue(value);
                }
                else
                {
                    writer.WriteNumber(name, value);
                }
                return;
            }
        }

        internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
        { WriteNumberToJson(conn, writer, name, udtInst); }
        /// <summary>
        /// The no-name overload passes null, so the value is written without a property name.
        /// </summary>
        internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
        {
            WriteNumberToJson(conn, writer, null, udtInst);
        }

        /// <summary>
        /// The reverse of GetCustomValue. customValue is unboxed with the exact type for its code,
        /// so a different boxed type throws InvalidCastException, and an unhandled code returns
        /// null.
        /// </summary>
        internal override object GetOracleValue(OracleConnection conn, CustomTypeCode customTypeCode, object customValue)
        {
            byte[] buf = null;
            switch (customTypeCode)
            {
                case CustomTypeCode.Byte:
                case CustomTypeCode.ByteNullable:
                    // Every integer type up to Int64 is widened to long and encoded by the same
                    // lnxmin call.
                    buf = OracleNumberCore.lnxmin(Convert.ToInt64((byte)customValue));
                    break;

                case CustomTypeCode.SByte:
                case CustomTypeCode.SByteNullable:
                    buf = OracleNumberCore.lnxmin(Convert.ToInt64((sbyte)customValue));
                    break;

                case CustomTypeCode.Int16:
                case CustomTypeCode.Int16Nullable:
                    buf = OracleNumberCore.lnxmin(Convert.ToInt64((Int16)customValue));
                    break;

                case CustomTypeCode.UInt16:
                case CustomTypeCode.UInt16Nullable:
                    buf = OracleNumberCore.lnxmin(Convert.ToInt64((UInt16)customValue));
                    break;

                case CustomTypeCode.Int32:
                case CustomTypeCode.Int32Nullable:
                    buf = OracleNumberCore.lnxmin(Convert.ToInt64((int)customValue));
                    break;

                case CustomTypeCode.UInt32:
                case CustomTypeCode.UInt32Nullable:
                    buf = OracleNumberCore.lnxmin(Convert.ToInt64((UInt32)customValue));
                    break;

                case CustomTypeCode.Int64:
                case CustomTypeCode.Int64Nullable:
                    buf = OracleNumberCore.lnxmin((long)customValue);
                    break;

                case CustomTypeCode.UInt64:
                case CustomTypeCode.UInt64Nullable:
                    // UInt64 takes its own encoder because values above Int64.MaxValue cannot pass
                    // through lnxmin's long input.
                    buf = OracleNumberCore.GetByteRep((UInt64)customValue);
                    break;

                case CustomTypeCode.Single:
                case CustomTypeCode.SingleNullable:
                    // Floats go through OracleDecimal, cut to 7 digits without rounding, before
                    // their bytes are taken.
                    buf = OracleDecimal.SetPrecisionNoRound(new OracleDecimal((float)customValue), 7).InternalByteRepresentation;
                    break;

                case CustomTypeCode.Double:
                case CustomTypeCode.DoubleNullable:
                    buf = OracleNumberCore.GetByteRep((double)customValue);
                    break;

                case CustomTypeCode.Decimal:
                case CustomTypeCode.DecimalNullable:
                    OracleDecimal od1 = new OracleDecimal((decimal)customValue);
                    // Only decimals are fitted to the column. Both values set uses
                    // ConvertToPrecScale, for example (5,2); only one set uses SetPrecision or
                    // AdjustScale; both sentinels store the value as is.
                    if (m_precision != InvalidPrecision || m_scale != InvalidScale)
                    {
                        OracleDecimal od2 = OracleDecimal.Null;
                        if (m_precision != InvalidPrecision && m_scale != InvalidScale)
                            od2 = OracleDecimal.ConvertToPrecScale(od1, m_precision, m_scale);
                        else if (m_precision != InvalidPrecision)
                            od2 = OracleDecimal.SetPrecision(od1, m_precision);
                        else if (m_scale != InvalidScale)
                            od2 = OracleDecimal.AdjustScale(od1, m_scale, true);
                        buf = od2.InternalByteRepresentation;
                    }
                    else
                        buf = od1.InternalByteRepresentation;
                    break;

                case CustomTypeCode.OracleDecimal:
                    // An OracleDecimal keeps its existing bytes; no precision or scale is applied.
                    buf = ((OracleDecimal)customValue).InternalByteRepresentation;
                    break;
            }
            return buf;
        }
    }

    /// <summary>
    /// A dictionary from string keys to Int32 values that adds no members and passes no comparer,
    /// so keys compare with the default string equality.
    /// </summary>
    internal class AttrIndexByName : Dictionary<string, Int32> { }

}
