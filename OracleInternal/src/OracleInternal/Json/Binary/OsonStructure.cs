/*
 * Holds the state and decoding routines shared by OSON arrays and objects. A structure keeps its
 * context, its position, its child count and the layout of its child offset table, and subclasses
 * supply GetChildOffset to map a child to a buffer position. GetValueInternal reads the type byte
 * at a position and dispatches to the value factory, following the header's forwarding data when a
 * value lives in the extended tree segment. Reads move the single position of the context's
 * buffer, so each routine sets it just before reading.
 */
using OracleInternal.Json.Common;
using OracleInternal.Json.Sql;
using System;

namespace OracleInternal.Json.Binary
{
    abstract class OsonStructure : OracleJsonValue
    {
        /// <summary>
        /// Context shared by every structure decoded from the same image; it supplies the buffer,
        /// the header and the factory.
        /// </summary>
        protected OsonContext m_ctx;
        protected int m_pos;
        protected int m_size;
        /// <summary>
        /// Width in bytes, 2 or 4, of each entry in the child offset table, set by
        /// InitChildOffseUb.
        /// </summary>
        protected byte m_childOffsetUb;
        /// <summary>
        /// Buffer position where the child offset table begins; the subclass Init sets it.
        /// </summary>
        protected int m_childArrayOffset;

        protected abstract int GetChildOffset(int child);

        internal OsonStructure(OsonContext ctx)
        {
            m_ctx = ctx;
        }

        internal int Size()
        {
            return m_size;
        }

        internal bool IsEmpty()
        {
            return Size() == 0;
        }

        protected virtual void Init(int pos)
        {
            this.m_pos = pos;
        }

        /// <summary>
        /// The header bit valued 32 selects four-byte child offsets; when it is clear, entries are
        /// two bytes wide.
        /// </summary>
        protected void InitChildOffseUb(int op)
        {
            if ((op & 32) != 0)
            {
                m_childOffsetUb = 4;
            }
            else
            {
                m_childOffsetUb = 2;
            }
        }

        /// <summary>
        /// Only type byte 49, which the dispatcher below also maps to true, yields true. Every
        /// other byte yields false, including non-boolean values, so callers must check separately
        /// for a real false.
        /// </summary>
        internal bool GetBooleanInternal(int offset)
        {
            int value = m_ctx.m_osonBuffer.GetUB1(offset);
            if (value < 0)
            {
                return false;
            }
            if (value == 49)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts four string encodings and returns null for anything else. A type byte up to 31
        /// is itself the byte length, with the data right after it, while 51, 55 and 56 are
        /// followed by a one-, two- or four-byte length. For example, type byte 5 reads five bytes
        /// from offset+1, and 55 with length 300 reads 300 bytes from offset+3.
        /// </summary>
        internal String GetStringInternal(int offset)
        {
            int val = m_ctx.m_osonBuffer.GetUB1(offset);
            if (val < 0)
            {
                return null;
            }
            int length;
            if (val <= 31)
            {
                m_ctx.m_osonBuffer.Position(offset + 1);
                return new string(m_ctx.m_osonBuffer.ReadString(val, out length), 0, length);
            }
            else if (val == 51)
            {
                int len = m_ctx.m_osonBuffer.GetUB1(offset + 1);
                m_ctx.m_osonBuffer.Position(offset + 2);
                return new string(m_ctx.m_osonBuffer.ReadString(len, out length), 0, length);
            }
            else if (val == 55)
            {
                int len = m_ctx.m_osonBuffer.GetUB2(offset + 1);
                m_ctx.m_osonBuffer.Position(offset + 3);
                return new string(m_ctx.m_osonBuffer.ReadString(len, out length), 0, length);
            }
            else if (val == 56)
            {
                int len = m_ctx.m_osonBuffer.GetUB4int(offset + 1);
                m_ctx.m_osonBuffer.Position(offset + 5);
                return new string(m_ctx.m_osonBuffer.ReadString(len, out length), 0, length);
            }
            return null;
        }

        /// <summary>
        /// True only when the type byte is 48, the byte the dispatcher maps to JSON null.
        /// </summary>
        internal bool IsNullInternal(int childOffset)
        {
            int val = m_ctx.m_osonBuffer.GetUB1(childOffset);
            if (val < 0)
            {
                return false;
            }
            return val == 48;
        }

        internal object GetValueInternal(int offset)
        {
            return GetValueInternal(offset, m_ctx.GetFactory(), m_ctx);
        }

        /// <summary>
        /// The order of tests matters. The top two bits are checked first, so any byte of 192 or
        /// more is an array and 128 to 191 is an object. Only bytes below 128 reach the
        /// short-string, number-family and switch cases.
        /// </summary>
        internal static object GetValueInternal(int offset, OracleOsonValueFactory factory, OsonContext ctx)
        {
            int val = ctx.m_osonBuffer.GetUB1(offset);

            if ((val & 192) == 192)
            {
                return factory.CreateArray(ctx, offset);
            }
            if ((val & 192) == 128)
            {
                // This need us to check object's has same fields as header. So we wont store as
                // OsonObject. We will store it as Oson overflow object.
                if ((val & 131) == 131)
                {
                    return GetOverflowValue(offset, factory, ctx);
                }
                return factory.CreateObject(ctx, offset);
            }
            // A type byte of 31 or less is a short string whose byte length is the type byte
            // itself, stored right after it.
            if (val <= 31)
            {
                return factory.CreateString(ctx, offset + 1, val);
            }
            if (OsonConstants.IsSB4(val))
            {
                // The low three bits of the type byte give the byte count of the integer that
                // follows.
                return factory.CreateNumber(ReadRaw(offset + 1, val & 7, ctx), TargetType.INT);
            }
            if (OsonConstants.IsSB8(val))
            {
                return factory.CreateNumber(ReadRaw(offset + 1, val & 15, ctx), TargetType.LONG);
            }
            if (OsonConstants.IsOraNum16(val))
            {
                // set length of bytes. Length is 1 greater than the exponent part.
                // This length consists of length part and mantissa part.
                // Exponent length is determined inside OracleJsonDecimal.
                int length = (val & 15) + 1;
                return factory.CreateNumber(ReadRaw(offset + 1, length, ctx), TargetType.NONE);
            }
            if (OsonConstants.IsDec_16(val))
            {
                int length = (val & 15) + 1;
                return factory.CreateNumber(ReadRaw(offset + 1, length, ctx), TargetType.DECIMAL);
            }

            switch (val)
            {
                case 49:
                    return factory.CreateTrue();
                case 50:
                    return factory.CreateFalse();
                case 48:
                    return factory.CreateNull();
                case 51:
                    // separate len byte
                    int len1 = ctx.m_osonBuffer.GetUB1(offset + 1);
                    return factory.CreateString(ctx, offset + 2, len1);
                case 55:
                    int len2 = ctx.m_osonBuffer.GetUB2(offset + 1);
                    return factory.CreateString(ctx, offset + 3, len2);
                case 56:
                    int len4 = ctx.m_osonBuffer.GetUB4int(offset + 1);
                    ctx.m_osonBuffer.Position(offset + 5);
                    return factory.CreateString(ctx, offset + 5, len4);
                case 54:
                    ctx.m_osonBuffer.Position(offset + 1);
                    double binaryDouble = ctx.m_osonBuffer.ReadDtyDouble();
                    return factory.CreateDouble(binaryDouble);
                case 127:
                    ctx.m_osonBuffer.Position(offset + 1);
                    float binaryfloat = ctx.m_osonBuffer.ReadDtyFloat();
                    return factory.CreateFloat(binaryfloat);
                case 53:
                    // A number kept as text: one length byte, then that many bytes decoded into a
                    // string.
                    int lenDecimal = ctx.m_osonBuffer.GetUB1(offset + 1);
                    ctx.m_osonBuffer.Position(offset + 2);
                    int decimalCharLen;
                    String decimalVal = new string(ctx.m_osonBuffer.ReadString(lenDecimal, out decimalCharLen), 0, decimalCharLen);
                    return factory.CreateStringNumber(decimalVal);
                case 52:
                    int decStringlen = ctx.m_osonBuffer.GetUB1(offset + 1);
                    // Raw number bytes with a separate one-byte length; 52 and 116 differ only in
                    // the target type handed to the number object.
                    byte[] raw = ReadRaw(offset + 2, decStringlen, ctx);

                    return factory.CreateNumber(raw, TargetType.NONE);
                case 116:
                    int decStringlen2 = ctx.m_osonBuffer.GetUB1(offset + 1);
                    byte[] raw2 = ReadRaw(offset + 2, decStringlen2, ctx);

                    return factory.CreateNumber(raw2, TargetType.DECIMAL);
                case 126:
                    int idLen = ctx.m_osonBuffer.GetUB1(offset + 1);
                    // Identifier binaries carry a one-byte length limited to 0..127; a value
                    // outside that range is rejected as unsupported.
                    if (idLen > 127 || idLen < 0)
                    {
                        throw new NotSupportedException(val.ToString());
                    }
                    return factory.CreateBinary(ReadRaw(offset + 2, idLen, ctx), true);
                case 58:
                    int binaryLen2 = ctx.m_osonBuffer.GetUB2(offset + 1);
                    return factory.CreateBinary(ReadRaw(offset + 3, binaryLen2, ctx), false);
                case 59:
                    int binaryLen4 = ctx.m_osonBuffer.GetUB4int(offset + 1);
                    return factory.CreateBinary(ReadRaw(offset + 5, binaryLen4, ctx), false);
                case 57:
                case 125:
                    // Both timestamp bytes share a reader that picks the byte count from the type
                    // byte, with 125 reading the no-fraction size.
                    return factory.CreateTimestamp(ReadTimestamp(ctx.m_osonBuffer, offset));
                case 124:
                    return factory.CreateTimestampTZ(ReadTimestampTZ(ctx.m_osonBuffer, offset));
                // Dates, year-month intervals and day-second intervals have fixed sizes of 7, 5
                // and 11 bytes after the type byte.
                case 60:
                    return factory.CreateDate(ReadRaw(offset + 1, 7, ctx));
                case 61:
                    return factory.CreateIntervalYM(ReadRaw(offset + 1, 5, ctx));
                case 62:
                    return factory.CreateIntervalDS(ReadRaw(offset + 1, 11, ctx));
                case 117:
                    // The value has moved; its slot in the header's forwarding table is found from
                    // its distance to the tree segment offset.
                    return GetOverflowValue(offset, factory, ctx);
                case 118:
                    // Forwarded values carry their own two- or four-byte offset, measured from the
                    // extended tree segment.
                    return GetForwardedValue(ctx.m_osonBuffer.GetUB2(offset + 1), factory, ctx);
                case 119:
                    return GetForwardedValue(ctx.m_osonBuffer.GetUB4int(offset + 1), factory, ctx);
                case 123:
                    // Vectors begin with a version byte. Only version 1 is read, as a four-byte
                    // length followed by the data, and any other version throws with the version
                    // as the message.
                    int tpVersion = ctx.m_osonBuffer.GetUB1(offset + 1);
                    if (tpVersion == 1)
                    {
                        byte[] vector = ReadVector(ctx.m_osonBuffer, offset + 2);
                        return factory.CreateVector(vector);
                    }
                    throw new NotSupportedException(tpVersion.ToString());
                default:
                    // Unknown type bytes throw NotSupportedException carrying the byte's value.
                    throw new NotSupportedException(val.ToString());
            }
        }

        private static object GetForwardedValue(int relativeOffset, OracleOsonValueFactory factory, OsonContext ctx)
        {
            return GetValueInternal(relativeOffset + ctx.m_osonHeader.extendedTreeSegmentOffset, factory, ctx);
        }

        /// <summary>
        /// The forwarding table is indexed by the value's offset within the tree segment, and the
        /// entry found is relative to the extended segment. For example, with a tree segment at 40
        /// and a value at 52, forwardingAddress[12] plus the extended segment offset locates the
        /// real value, which the same dispatcher then decodes.
        /// </summary>
        private static object GetOverflowValue(int absoluteOffset, OracleOsonValueFactory factory, OsonContext ctx)
        {
            int fwdPos = absoluteOffset - ctx.m_osonHeader.treeSegmentOffset;
            OsonHeader header = ctx.m_osonHeader;
            return GetValueInternal(header.forwardingAddress[fwdPos] + header.extendedTreeSegmentOffset, factory, ctx);
        }

        /// <summary>
        /// Copies len bytes starting at offset into a newly allocated array.
        /// </summary>
        private static byte[] ReadRaw(int offset, int len, OsonContext ctx)
        {
            ctx.m_osonBuffer.Position(offset);
            byte[] raw = new byte[len];
            ctx.m_osonBuffer.Get(raw);
            return raw;
        }

        /// <summary>
        /// Accepts only the two timestamp type bytes and throws InvalidCastException otherwise; the
        /// returned bytes start after the type byte, and their count comes from the size constants.
        /// </summary>
        protected static byte[] ReadTimestamp(OsonBuffer b, int offset)
        {

            int majorValue = b.GetUB1(offset);
            int size;
            if (majorValue == 125)
            {
                size = OsonPrimitiveConversions.SIZE_TIMESTAMP_NOFRAC;
            }
            else if (majorValue == 57)
            {
                size = OsonPrimitiveConversions.SIZE_TIMESTAMP;
            }
            else
            {
                throw new InvalidCastException();
            }
            byte[] raw = new byte[size];
            b.Position(offset + 1);
            b.Get(raw);
            return raw;
        }

        protected static byte[] ReadTimestampTZ(OsonBuffer b, int offset)
        {
            int size;
            if (b.GetUB1(offset) == 124)
            {
                size = OsonPrimitiveConversions.SIZE_TIMESTAMPTZ;
            }
            else
            {
                throw new InvalidCastException();
            }
            byte[] raw = new byte[size];
            b.Position(offset + 1);
            b.Get(raw);
            return raw;
        }

        protected static byte[] ReadVector(OsonBuffer b, int offset)
        {
            byte[] raw = new byte[b.GetUB4int(offset)];
            b.Position(offset + 4);
            b.Get(raw);
            return raw;
        }

        /// <summary>
        /// Checks the top two bits before wrapping, so asking for an array where something else is
        /// stored throws InvalidCastException instead of misreading the bytes.
        /// </summary>
        protected OsonAbstractArray GetArrayInternal(int childOffset)
        {

            if ((m_ctx.m_osonBuffer.GetUB1(childOffset) & 192) == 192)
            {
                return m_ctx.GetFactory().CreateArray(m_ctx, childOffset);
            }
            throw new InvalidCastException();
        }

        protected OsonAbstractObject GetJsonObjectInternal(int childOffset)
        {
            if ((m_ctx.m_osonBuffer.GetUB1(childOffset) & 192) == 128)
            {
                return m_ctx.GetFactory().CreateObject(m_ctx, childOffset);
            }
            throw new InvalidCastException();
        }

        /// <summary>
        /// Rewinds the shared buffer to position 0 before returning it, so a reader of the returned
        /// buffer starts at the beginning of the image; any later decode call moves the position
        /// again.
        /// </summary>
        internal ByteBuffer GetBuffer()
        {
            ByteBuffer buffer = m_ctx.m_osonBuffer.m_buffer;
            buffer.Position(0);
            return buffer;
        }
    }
}
