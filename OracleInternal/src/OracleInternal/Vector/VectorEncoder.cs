/*
 * Builds the binary image of a vector from either a .NET array or a JSON array string. Each image
 * begins with a header from WriteImageHeader, followed by the numbers written in the requested
 * format. The header holds a lead byte, a byte marking Binary, a flag word, the format code, the
 * storage dimension and an eight-byte norm slot. For text input the count is unknown until parsing
 * ends, so the header is written with dimension 0 and patched afterwards through
 * WriteHeaderDimension. Each call writes sequentially into one VectorImageWriter.
 */
using System;
using System.Linq;

using System.Text.Json;
using System.Text;
using Oracle.ManagedDataAccess.Client;

#nullable disable

namespace OracleInternal.Vector
{
    class VectorEncoder : VectorCommon
    {
        /// <summary>
        /// Writes the first count elements as bytes. A byte[] is indexed directly, and any other
        /// array is read element by element through GetValue and Convert.ToByte, which throws
        /// OverflowException outside 0 to 255. Returns false without writing when count is 0.
        /// </summary>
        private static bool WriteBytes(VectorImageWriter imageWriter, Array nums, long count)
        {
            if (count == 0)
                return false;

            if (nums.GetType().GetElementType() == typeof(byte))
            {
                byte[] tyNums = (byte[])nums;

                for (long i = 0; i < count; i++)
                {
                    imageWriter.WriteByte(tyNums[i]); 
                }
            }
            else
            {
                for (long i = 0; i < count; i++)
                {
                    imageWriter.WriteByte(Convert.ToByte(nums.GetValue(i)));
                }
            }

            return true;
        }

        /// <summary>
        /// Uses the same pattern for signed bytes. Arrays of other types go through
        /// Convert.ToSByte, so values outside -128 to 127 throw OverflowException, and a double
        /// such as 1.6 is rounded to 2 before it is written.
        /// </summary>
        private static bool WriteInt8s(VectorImageWriter imageWriter, Array nums, long count)
        {
            if (count == 0)
                return false;

            if (nums.GetType().GetElementType() == typeof(sbyte))
            {
                sbyte[] tyNums = (sbyte[])nums;

                for (long i = 0; i < count; i++)
                {
                    imageWriter.WriteSByte(tyNums[i]);
                }
            }
            else
            {
                for (long i = 0; i < count; i++)
                {
                    imageWriter.WriteSByte(Convert.ToSByte(nums.GetValue(i)));
                }
            }

            return true;
        }

        /// <summary>
        /// Other element types are converted with Convert.ToSingle, so a double[] value such as 0.1
        /// is narrowed to the nearest float before it is written.
        /// </summary>
        private static bool WriteFloats(VectorImageWriter imageWriter, Array nums, long count)
        {
            if (count == 0)
                return false;

            if (nums.GetType().GetElementType() == typeof(float))
            {
                float[] tyNums = (float[])nums;

                for (long i = 0; i < count; i++)
                {
                    // The function 'WriteBinaryFloat' is used to avoid a precision error
                    imageWriter.WriteBinaryFloat(tyNums[i]);
                }
            }
            else
            {
                for (long i = 0; i < count; i++)
                {
                    imageWriter.WriteBinaryFloat(Convert.ToSingle(nums.GetValue(i)));
                }
            }

            return true;
        }

        private static bool WriteDoubles(VectorImageWriter imageWriter, Array nums, long count)
        {
            if (count == 0)
                return false;

            if (nums.GetType().GetElementType() == typeof(double))
            {
                Double[] tyNums = (double[])nums;

                for (long i = 0; i < count; i++)
                {
                    imageWriter.WriteBinaryDouble(tyNums[i]);
                }
            }
            else
            {
                for (long i = 0; i < count; i++)
                {
                    imageWriter.WriteBinaryDouble(Convert.ToDouble(nums.GetValue(i)));
                }
            }

            return true;
        }

        private static void WriteNumericArray(VectorImageWriter imageWriter, VectorNumFormat numFormat, Array numArray, long count)
        {
            // Float16 shares the float writer with Float32 and BinaryFloat. Binary writes raw
            // bytes that each pack several dimensions. BinaryDouble and any unlisted format write
            // doubles.
            switch (numFormat)
            {
                case VectorNumFormat.Int8:
                    WriteInt8s(imageWriter, numArray, count);
                    break;

                case VectorNumFormat.Float16:
                case VectorNumFormat.BinaryFloat:
                case VectorNumFormat.Float32:
                    WriteFloats(imageWriter, numArray, count);
                    break;

                case VectorNumFormat.Binary:
                    WriteBytes(imageWriter, numArray, count);
                    break;

                case VectorNumFormat.BinaryDouble:
                default: // FLOAT64
                    WriteDoubles(imageWriter, numArray, count);
                    break;
            }
        }

        /// <summary>
        /// Writes the header in a fixed order: the lead byte, a byte that is BINARY_FORMAT_BYTE for
        /// Binary and 0 otherwise, a UB2 flag word, the format code, the UB4 storage dimension, and
        /// then eight bytes for the norm.
        /// </summary>
        internal static void WriteImageHeader(VectorImageWriter imageWriter, VectorNumFormat numFormat, uint numCount, bool bNorm, double norm)
        {
            imageWriter.WriteByte(0xDB); // header byte
            uint storageDimension = numCount;

            if (numFormat == VectorNumFormat.Binary)
            {
                imageWriter.WriteByte(BINARY_FORMAT_BYTE);  // While using Binary format, '1' is written here instead of 0
                // For Binary, each element is a byte holding BITS_PER_BYTE dimensions, so 4 bytes
                // give a storage dimension of 4 * BITS_PER_BYTE.
                storageDimension *= BITS_PER_BYTE;
            }
            else
            {
                imageWriter.WriteByte(0); //flags byte
            }

            ushort flags = 0;
            // The flag word depends only on whether the format is Binary; bNorm affects just the
            // closing norm bytes.
            if (bNorm)
            {
                if (numFormat != VectorNumFormat.Binary)
                {
                    flags |= 0x12;
                }
                else
                {
                    flags |= 0x10;
                }
            }
            else
            {
                if (numFormat != VectorNumFormat.Binary)
                {
                    flags |= 0x12;
                }
                else
                {
                    flags |= 0x10;
                }
            }
            imageWriter.WriteUB2(flags);
            imageWriter.WriteByte((byte)numFormat);
            imageWriter.WriteUB4(storageDimension);
            if (bNorm)
            {
                imageWriter.WriteBinaryDouble(norm);
            }
            else
            {
                // Without a norm, eight zero bytes fill the norm slot so the header has the same
                // length either way.
                imageWriter.WriteZeros(8); // no norm for now
            }
        }

        //Read numbers from Json and write
        internal static uint ProcessJsonStr(Utf8JsonReader parser, VectorImageWriter writer, VectorNumFormat vectorNumFormat, out bool bEndArray)
        {
            // Reads the tokens after the opening bracket and writes each number in the chosen
            // format, counting them, until the closing bracket sets bEndArray or the input ends. A
            // string, property name, nested array or object, true, false or null raises the
            // improper-format error carrying the count so far, so [1, "a"] reports 1.
            uint numCount = 0;
            bEndArray = false;
            while (parser.Read() && !bEndArray)
            {
                switch (parser.TokenType)
                {
                    case JsonTokenType.EndArray:
                        {
                            bEndArray = true;
                            break;
                        }
                    case JsonTokenType.Number:
                        {
                            switch (vectorNumFormat)
                            {
                                // GetSByte throws FormatException for a number that is not an
                                // integer from -128 to 127, such as 200 or 1.5, and Encode turns
                                // that into an ArgumentException.
                                case VectorNumFormat.Int8:
                                    {
                                        writer.WriteSByte(parser.GetSByte());
                                        numCount++;
                                        break;
                                    }
                                case VectorNumFormat.Float32:
                                case VectorNumFormat.BinaryFloat:
                                    {
                                        writer.WriteBinaryFloat(parser.GetSingle());
                                        numCount++;
                                        break;
                                    }
                                // In this method a Binary token is one whole byte from 0 to 255,
                                // standing for BITS_PER_BYTE dimensions.
                                case VectorNumFormat.Binary:
                                    {
                                        writer.WriteByte(parser.GetByte());
                                        numCount++;
                                        break;
                                    }
                                case VectorNumFormat.BinaryDouble:
                                default:
                                    {
                                        writer.WriteBinaryDouble(parser.GetDouble());
                                        numCount++;
                                        break;
                                    }
                            }
                            break;
                        }
                    case JsonTokenType.PropertyName:
                    case JsonTokenType.String:
                    default:
                        {
                            throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.VECTOR_STRING_IMPROPER_FORMAT, numCount.ToString()));
                        }
                }
            }
            return numCount;
        }

        /// <summary>
        /// Reads JSON values as single bits and packs them into bytes, most significant bit first,
        /// accepting the numbers 0 and 1 as well as true and false. For example, [1,0,1,1,0,0,0,0]
        /// sets bits 7, 5 and 4 and writes one byte, 0xB0. The returned count is in bits, not
        /// bytes, and must be a multiple of 8.
        /// </summary>
        internal static uint ProcessJsonStrForBinaryFormat(Utf8JsonReader parser, VectorImageWriter writer, out bool bEndArray)
        {
            uint numCount = 0;
            bEndArray = false;
            byte bytesTowrite = 0x00;
            int bitCounter = 7;
            int currentValue = 0x00;

            while (parser.Read() && !bEndArray)
            {
                switch (parser.TokenType)
                {
                    case JsonTokenType.EndArray:
                        {
                            bEndArray = true;
                            break;
                        }
                    case JsonTokenType.Number:
                    case JsonTokenType.True:
                    case JsonTokenType.False:
                        {
                            // Any failure while reading a value, including a number too large for
                            // GetByte, is rewrapped as an incorrect-format ArgumentException. This
                            // also rewraps the error thrown for a value other than 0 or 1.
                            try
                            {
                                if (JsonTokenType.Number == parser.TokenType)
                                {
                                    currentValue = parser.GetByte();
                                    if (currentValue != 0x00 && currentValue != 0x01)
                                    {
                                        throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.VECTOR_STRING_INCORRECT_FORMAT, currentValue.ToString()));
                                    }
                                }
                                else if (JsonTokenType.True == parser.TokenType)
                                {
                                    currentValue = 0x01;
                                }
                                else
                                {
                                    currentValue = 0x00;
                                }

                                if (currentValue == 0x01)
                                {
                                    bytesTowrite |= (byte)(1 << bitCounter);
                                }

                                bitCounter--;
                                if (bitCounter == -1) // Reached the max byte's limit, it is time to write
                                {
                                    writer.WriteByte(bytesTowrite);
                                    bytesTowrite = 0x00;
                                    bitCounter = 7;
                                }
                                numCount++;
                            }
                            catch (Exception ex)
                            {
                                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.VECTOR_STRING_INCORRECT_FORMAT, ex.Message));
                            }
                            break;
                        }
                    case JsonTokenType.PropertyName:
                    case JsonTokenType.String:
                    default:
                        {
                            throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.VECTOR_STRING_IMPROPER_FORMAT, numCount.ToString()));
                        }
                }
            }

            // A partial last byte is never written, so a count such as 10 is rejected here after
            // one full byte has gone out.
            if (numCount % 8 != 0)
            {
                // throw exception when dimension count is not in multiples of 8
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.VECTOR_STRING_IMPROPER_FORMAT, numCount.ToString()));
            }

            return numCount;
        }

        /// <summary>
        /// The array length becomes the header's element count, which Binary turns into bits, and
        /// every element is then written. A zero-length array produces a header with dimension 0
        /// and no values.
        /// </summary>
        internal static byte[] Encode(VectorNumFormat reqVectorNumFormat, Array numArray)
        {
            VectorImageWriter imageWriter = new VectorImageWriter();
            bool bNorm = false; //hard coded false
            double norm = 0.0;  //value doesn't matter for false bNorm

            //Write header. numCount is also reflected as storage dimension.
            WriteImageHeader(imageWriter, reqVectorNumFormat, (uint)numArray.Length, bNorm, norm);

            //Write the array values.
            WriteNumericArray(imageWriter, reqVectorNumFormat, numArray, numArray.Length);

            return imageWriter.GetBytes();
        }

        /// <summary>
        /// Parses a JSON-style array such as "[1.5, 2, 3]" after trimming surrounding whitespace.
        /// The header goes out first with dimension 0 because values are appended behind it as they
        /// are parsed, and the real count is patched in at the end. Parse errors other than
        /// ArgumentException are rewrapped as incorrect-format ArgumentException carrying the
        /// original message.
        /// </summary>
        internal static byte[] Encode(VectorNumFormat vectorNumFormat, string vectorString)
        {
            bool bNorm = false; //hard coded false
            double norm = 0.0;  //value doesn't matter for false bNorm
            uint numCount = 0;
            bool bEndArray = false;

            VectorImageWriter writer = new VectorImageWriter();

            byte[] vectorBytes = Encoding.UTF8.GetBytes(vectorString.Trim());
            Utf8JsonReader parser = new Utf8JsonReader(vectorBytes);

            // the first token must be the start of the array
            if (parser.Read() && parser.TokenType != JsonTokenType.StartArray)
            {
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.VECTOR_STRING_INCORRECT_FORMAT, "Square bracket is not the first non-whitespace character"));
            }

            WriteImageHeader(writer, vectorNumFormat, numCount, bNorm, norm);

            try
            {
                // processes whatever is inside the square brackets.
                numCount = ProcessJsonStr(parser, writer, vectorNumFormat, out bEndArray);
            }
            catch (Exception ex)
            {
                if (ex is not ArgumentException)
                    throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.VECTOR_STRING_INCORRECT_FORMAT, ex.Message));
                else
                    throw ex;
            }

            // a closed array with 0 elements is an error
            if (numCount == 0 && bEndArray)
            {
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.VECTOR_STRING_IMPROPER_FORMAT, "0"));
            }

            //update count
            if (vectorNumFormat != VectorNumFormat.Binary)
            {
                writer.WriteHeaderDimension(numCount); // This value in OSON header 
            }
            else
            {
                writer.WriteHeaderDimension(numCount * VectorCommon.BITS_PER_BYTE);
            }
            return writer.GetBytes();
        }
    }
}
