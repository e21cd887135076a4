/*
 * Maps between .NET element types, VectorNumFormat values and the OracleDbType vector variants,
 * and turns numeric arrays into bracketed text such as "[1,2,3]". Column reads fetch the raw
 * vector bytes through OracleJsonImpl.GetBytes, wrap them in a VectorImageReader and decode them
 * with VectorDecoder, releasing the reader in a finally block. Binding goes the other way through
 * VectorEncoder, where a fixed-format binding type overrides the value's own format and the
 * flexible Vector type defers to it.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.TTC.Accessors;
using OracleInternal.Vector;

namespace OracleInternal.ServiceObjects
{
    internal class OracleVectorImpl : OracleJsonImpl
    {
        #region Constants

        internal const int VECTOR_MAX_DIM = 65535;
        internal const int VECTOR_HEADER_SIZE = 20;
        /// <summary>
        /// 65535 * 8 + 20 = 524300 bytes, the largest image when every element takes 8 bytes, plus
        /// the header.
        /// </summary>
        internal const int VECTOR_MAX_SIZE = VECTOR_MAX_DIM * 8 + VECTOR_HEADER_SIZE;
        internal const int VECTOR_DEFAULT_PREFETCH_SIZE = VECTOR_MAX_SIZE;
        internal const int VECTOR_AVG_SIZE = 64000;
        internal const string VECTOR_START = "[";
        internal const string VECTOR_END = "]";
        internal const string VECTOR_EMPTY = "[]";
        internal const string VECTOR_STR = "VECTOR";
        internal const string VECTOR_STAR = "*";
        internal const string VECTOR_INT8 = "INT8";
        internal const string VECTOR_FLOAT32 = "FLOAT32";
        internal const string VECTOR_FLOAT64 = "FLOAT64";
        internal const string VECTOR_BINARY = "BINARY";
        #endregion

        #region Static member variables
        private static readonly HashSet<System.Type> NumericTypes;
        #endregion

        #region Static Constructor

        static OracleVectorImpl()
        {
            // Holds only non-nullable types; IsNumericType unwraps Nullable before looking up.
            // Types such as char, bool and string are absent and count as non-numeric.
            NumericTypes = new HashSet<System.Type>
                { typeof(int), typeof(double), typeof(decimal),
                    typeof(long), typeof(short), typeof(sbyte),
                    typeof(byte), typeof(ulong), typeof(ushort), typeof(uint), typeof(float) };
        }
        #endregion

        #region Public Static Methods
        public static bool IsNumericType(System.Type type)
        {
            // GetUnderlyingType returns null for non-nullable types, so the ?? keeps the type
            // itself; int? and int both give true.
            return NumericTypes.Contains(System.Nullable.GetUnderlyingType(type) ?? type);
        }
        #endregion

        #region Internal Static Methods

        internal static bool IsVectorType(OracleDbType oraDbType)
        {
            switch (oraDbType)
            {
                case OracleDbType.Vector:
                case OracleDbType.Vector_Float32:
                case OracleDbType.Vector_Float64:
                case OracleDbType.Vector_Int8:
                case OracleDbType.Vector_Binary:
                    return true;
                default:
                    return false;
            }
        }
        internal static VectorNumFormat GetElementNumFormat(System.Type elementType)
        {
            // ushort is grouped with float and mapped to Float32; decimal and all 32- and 64-bit
            // integers go to Float64, sbyte to Int8 and byte to Binary.
            if (elementType == typeof(float) || elementType == typeof(ushort))
            {
                return VectorNumFormat.Float32;
            }
            else if (elementType == typeof(double) || elementType == typeof(decimal)
                || elementType == typeof(long) || elementType == typeof(ulong)
                || elementType == typeof(int) || elementType == typeof(uint))
            {
                return VectorNumFormat.Float64;
            }
            else if (elementType == typeof(sbyte))
            {
                return VectorNumFormat.Int8;
            }
            else if (elementType == typeof(byte))
            {
                return VectorNumFormat.Binary;
            }
            // Any type not listed, including nullable wrappers, falls back to Float32.
            return VectorNumFormat.Float32;
        }
        internal static OracleDbType GetVectorNumOraDbType(VectorNumFormat vectorNumType)
        {
            switch (vectorNumType)
            {
                case VectorNumFormat.Float16:
                case VectorNumFormat.Float32:
                    return OracleDbType.Single;
                case VectorNumFormat.Float64:
                    return OracleDbType.Double;
                case VectorNumFormat.Int8:
                    // Int8 elements are exposed as Int16, and Float16 shares Float32's Single;
                    // Flex and unlisted formats default to Double.
                    return OracleDbType.Int16;
                case VectorNumFormat.Binary:
                    return OracleDbType.Byte;
                case VectorNumFormat.BinaryFloat:
                    return OracleDbType.BinaryFloat;
                case VectorNumFormat.BinaryDouble:
                    return OracleDbType.BinaryDouble;
                default:
                    return OracleDbType.Double;
            }
        }
        internal static OracleDbType GetVectorOraDbType(VectorNumFormat vectorNumType)
        {
            switch (vectorNumType)
            {
                case VectorNumFormat.Float16:
                case VectorNumFormat.Float32:
                case VectorNumFormat.BinaryFloat:
                    return OracleDbType.Vector_Float32;
                case VectorNumFormat.Float64:
                case VectorNumFormat.BinaryDouble:
                    return OracleDbType.Vector_Float64;
                case VectorNumFormat.Int8:
                    return OracleDbType.Vector_Int8;
                case VectorNumFormat.Binary:
                    return OracleDbType.Vector_Binary;
                default:
                    // Flex and any other unlisted format give the untyped Vector, whose element
                    // format is left open.
                    return OracleDbType.Vector;
            }
        }
        internal static string GetVectorDataTypeName(VectorNumFormat numFormat, int dimensions)
        {
            string vectorTypeStr;
            // Zero dimensions are written as "*"; for example, Float32 with 3 dimensions gives
            // "VECTOR(3, FLOAT32)", and Flex with 0 gives "VECTOR(*, *)".
            if (dimensions == 0)
            {
                vectorTypeStr = string.Format("{0}({1}, ", VECTOR_STR, VECTOR_STAR);
            }
            else
            {
                vectorTypeStr = string.Format("{0}({1}, ", VECTOR_STR, dimensions);
            }
            switch (numFormat)
            {
                case VectorNumFormat.Float16:
                case VectorNumFormat.Float32:
                case VectorNumFormat.BinaryFloat:

                    return vectorTypeStr + VECTOR_FLOAT32 + ")";
                case VectorNumFormat.Float64:
                case VectorNumFormat.BinaryDouble:
                    return vectorTypeStr + VECTOR_FLOAT64 + ")";
                case VectorNumFormat.Int8:
                    return vectorTypeStr + VECTOR_INT8 + ")";
                case VectorNumFormat.Binary:
                    return vectorTypeStr + VECTOR_BINARY + ")";
                default:
                    return vectorTypeStr + VECTOR_STAR + ")";
            }
        }
        internal static VectorNumFormat GetVectorNumFormat(OracleDbType vectorOraDbType)
        {
            switch (vectorOraDbType)
            {
                case OracleDbType.Vector_Int8:
                    return VectorNumFormat.Int8;
                case OracleDbType.Vector_Float32:
                    return VectorNumFormat.Float32;
                case OracleDbType.Vector_Float64:
                    return VectorNumFormat.Float64;
                case OracleDbType.Vector_Binary:
                    return VectorNumFormat.Binary;
                default:
                    // The untyped Vector and any non-vector OracleDbType give Flex, which callers
                    // treat as "use whatever format the data has".
                    return VectorNumFormat.Flex;
            }
        }
        internal static string ConvertToString(System.Array nums, VectorNumFormat numFormat)
        {
            // A null array gives null, while an empty array gives "[]"; GetVectorAsOracleString
            // relies on this difference.
            if (nums == null)
            {
                return null;
            }
            string retStr;
            System.Array enumerableVector = nums;

            if (enumerableVector.Length > 0)
            {
                StringBuilder valueStrBuilder = new StringBuilder(VECTOR_START);
                int vecLength = enumerableVector.Length;

                for (int i = 0; i < vecLength; i++)
                {
                    // GetValue boxes each element, so the float and double casts below only
                    // succeed when the array really holds float or double elements for those
                    // formats.
                    object val = enumerableVector.GetValue(i);
                    retStr = string.Empty;
                    if (val != null)
                    {
                        switch (numFormat)
                        {
                            case VectorNumFormat.Float16:
                            case VectorNumFormat.Float32:
                            case VectorNumFormat.BinaryFloat:
                                // G9 and G17 are enough digits to round-trip float and double, and
                                // the invariant culture keeps "." as the decimal separator so
                                // commas stay unambiguous as element separators.
                                retStr = ((float)val).ToString("G9", System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            case VectorNumFormat.Float64:
                            case VectorNumFormat.BinaryDouble:
                                retStr = ((double)val).ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                                break;
                            default:
                                // Int8, Binary and Flex elements use their own ToString with no
                                // format string.
                                retStr = val.ToString();
                                break;
                        }

                        // A comma follows every element but the last, so [1,2,3] gives "[1,2,3]".
                        if (i < vecLength - 1)
                        {
                            valueStrBuilder.Append(retStr + ",");
                        }
                        else
                        {
                            valueStrBuilder.Append(retStr);
                        }
                    }
                    else if (i < vecLength - 1)
                    {
                        valueStrBuilder.Append(",");
                    }
                }

                valueStrBuilder.Append(VECTOR_END);
                return valueStrBuilder.ToString();
            }
            return VECTOR_EMPTY;
        }
        internal static byte[] GetVectorBytes(int currentRow,
            int columnIndex,
            OracleConnectionImpl connImpl,
            byte[] lobLocator,
            DataUnmarshaller dataUnmarshaller,
            TTCVectorAccessor vectorAccessor,
            ref OracleBlobImpl oraBlobImpl)
        {
            // The ref oraBlobImpl is passed through, so whatever OracleJsonImpl.GetBytes assigns
            // to it reaches this method's caller.
            return OracleJsonImpl.GetBytes(currentRow,
                columnIndex,
                connImpl,
                lobLocator,
                dataUnmarshaller,
                vectorAccessor,
                ref oraBlobImpl);
        }
        internal static VectorNumFormat GetVectorNumFormat(int currentRow,
            int columnIndex,
            OracleConnectionImpl connImpl,
            byte[] lobLocator,
            DataUnmarshaller dataUnmarshaller,
            TTCVectorAccessor vectorAccessor,
            ref OracleBlobImpl oraBlobImpl)
        {

            // Starts null so the finally block can skip release when fetching bytes or creating
            // the reader throws first.
            VectorImageReader imgReader = null;
            try
            {
                byte[] vectorImage = GetVectorBytes(currentRow,
                  columnIndex,
                  connImpl,
                  lobLocator,
                  dataUnmarshaller,
                  vectorAccessor,
                  ref oraBlobImpl);
                imgReader = vectorAccessor.GetImageReader(vectorImage);
                // Only the element format is returned; the decoded numbers are not built here.
                return VectorDecoder.GetNumFormat(imgReader);
            }
            finally
            {
                imgReader?.ReleaseResource();
            }
        }
        internal static OracleDbType GetVectorNumFormatOraDbType(int currentRow,
            int columnIndex,
            OracleConnectionImpl connImpl,
            byte[] lobLocator,
            DataUnmarshaller dataUnmarshaller,
            TTCVectorAccessor vectorAccessor,
            ref OracleBlobImpl oraBlobImpl)
        {

            // Chains GetVectorNumFormat and GetVectorNumOraDbType; for example, a stored Int8
            // vector is reported as Int16.
            return GetVectorNumOraDbType(GetVectorNumFormat(currentRow, columnIndex, connImpl, lobLocator, dataUnmarshaller, vectorAccessor, ref oraBlobImpl));
        }
        internal static object GetVector(VectorNumFormat reqNumFormat,
            int currentRow,
            int columnIndex,
            OracleConnectionImpl connImpl,
            byte[] lobLocator,
            DataUnmarshaller dataUnmarshaller,
            TTCVectorAccessor vectorAccessor,
            ref OracleBlobImpl oraBlobImpl)
        {
            VectorImageReader imgReader = null;
            try
            {
                byte[] vectorImage = GetVectorBytes(currentRow,
                   columnIndex,
                   connImpl,
                   lobLocator,
                   dataUnmarshaller,
                   vectorAccessor,
                   ref oraBlobImpl);
                imgReader = vectorAccessor.GetImageReader(vectorImage);
                // The decoder is asked for the caller's requested format, which may differ from
                // the stored one.
                return VectorDecoder.Decode(imgReader, reqNumFormat);
            }
            finally
            {
                imgReader?.ReleaseResource();
            }
        }
        internal static string GetVectorAsString(int currentRow,
            int columnIndex,
            OracleConnectionImpl connImpl,
            byte[] lobLocator,
            DataUnmarshaller dataUnmarshaller,
            TTCVectorAccessor vectorAccessor,
            ref OracleBlobImpl oraBlobImpl)
        {

            VectorImageReader imgReader = null;
            try
            {
                byte[] vectorImage = GetVectorBytes(currentRow,
                  columnIndex,
                  connImpl,
                  lobLocator,
                  dataUnmarshaller,
                  vectorAccessor,
                  ref oraBlobImpl);
                imgReader = vectorAccessor.GetImageReader(vectorImage);
                // Requesting Flex lets the decoder keep the stored format, and outNumFormat
                // reports that format so ConvertToString chooses matching number formatting.
                return ConvertToString(VectorDecoder.Decode(imgReader,
                    VectorNumFormat.Flex,
                    out VectorNumFormat outNumFormat),
                    outNumFormat);
            }
            finally
            {
                imgReader?.ReleaseResource();
            }
        }
        internal static string GetVectorAsString(byte[] vectorImage)
        {
            // Builds the reader over the whole array directly instead of through an accessor; a
            // null array throws here, before the try block.
            VectorImageReader imgReader = new VectorImageReader(vectorImage, vectorImage.Length);
            try
            {
                return ConvertToString(VectorDecoder.Decode(imgReader,
                    VectorNumFormat.Flex,
                    out VectorNumFormat outNumFormat),
                    outNumFormat);
            }
            finally
            {
                imgReader?.ReleaseResource();
            }
        }
        internal static string GetVectorAsString(TTCVectorAccessor vectorAccessor, byte[] vectorImage)
        {
            VectorImageReader imgReader = null;
            try
            {
                // Same decode-to-text path as the column overload, but for bytes the caller
                // already holds.
                imgReader = vectorAccessor.GetImageReader(vectorImage);
                return ConvertToString(VectorDecoder.Decode(imgReader,
                    VectorNumFormat.Flex,
                    out VectorNumFormat outNumFormat),
                    outNumFormat);
            }
            finally
            {
                imgReader?.ReleaseResource();
            }
        }
        internal static OracleString GetVectorAsOracleString(TTCVectorAccessor vectorAccessor, byte[] vectorImage)
        {
            string vecString = GetVectorAsString(vectorAccessor, vectorImage);
            // Both a null result and an empty string become OracleString.Null; an empty vector
            // still yields "[]", not null.
            if (!string.IsNullOrEmpty(vecString))
            {
                return new OracleString(vecString);
            }
            else
            {
                return OracleString.Null;
            }
        }
        internal static object GetVector(OracleDbType vectorBindingDbType,
            TTCVectorAccessor vectorAccessor,
            byte[] vectorImage)
        {
            VectorImageReader imgReader = null;
            // The binding type picks the output format; a plain Vector binding gives Flex, so the
            // stored format is kept.
            VectorNumFormat reqNumFormat = GetVectorNumFormat(vectorBindingDbType);
            try
            {
                imgReader = vectorAccessor.GetImageReader(vectorImage);
                return VectorDecoder.Decode(imgReader, reqNumFormat);
            }
            finally
            {
                imgReader?.ReleaseResource();
            }

        }
        internal static byte[] GetVectorImage(OracleDbType vectorBindingDbType,
            VectorNumFormat valueNumFormat,
            System.Array nums)
        {
            VectorNumFormat reqNumFormat = GetVectorNumFormat(vectorBindingDbType);
            // A fixed binding type overrides the value's format, so Vector_Float64 with a float[]
            // encodes as Float64, while a plain Vector binding with an sbyte[] keeps Int8.
            if (reqNumFormat == VectorNumFormat.Flex)
            {
                reqNumFormat = valueNumFormat;
            }
            return VectorEncoder.Encode(reqNumFormat, nums);
        }
        internal static byte[] GetVectorImage(OracleDbType vectorBindingDbType,
            string vectorString)
        {
            VectorNumFormat reqNumFormat = GetVectorNumFormat(vectorBindingDbType);
            // Text has no element type of its own, so a flexible binding encodes it as Float64.
            if (reqNumFormat == VectorNumFormat.Flex)
            {
                reqNumFormat = VectorNumFormat.Float64;
            }
            return VectorEncoder.Encode(reqNumFormat, vectorString);
        }
        #endregion

    }
}
