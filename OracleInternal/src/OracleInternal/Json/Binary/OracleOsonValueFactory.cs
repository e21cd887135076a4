/*
 * Turns decoded OSON type information into the value objects this library returns. The decoder in
 * OsonStructure reads each type byte and length from the binary buffer, then calls one of these
 * methods with either a buffer position or bytes it has already copied out. Arrays and objects get
 * the context and position, so they keep reading from the same buffer. Scalars get finished values
 * or raw byte arrays, and true, false and null come back as shared constants.
 */
using OracleInternal.Json.Sql;
using System;

namespace OracleInternal.Json.Binary
{
    class OracleOsonValueFactory : OsonValueFactory
    {
        /// <summary>
        /// Shared instance; the class has no instance fields, so one object can serve every
        /// context.
        /// </summary>
        internal static OracleOsonValueFactory INSTANCE = new OracleOsonValueFactory();

        internal override OsonAbstractArray CreateArray(OsonContext ctx, int pos)
        {
            return new OsonArray(ctx, pos);
        }

        internal override OsonAbstractObject CreateObject(OsonContext ctx, int pos)
        {
            return new OsonObject(ctx, pos);
        }

        /// <summary>
        /// Moves the shared buffer position to the first string byte before reading len bytes.
        /// charLen receives the number of characters decoded, and the string object keeps it
        /// alongside the character data.
        /// </summary>
        internal override Object CreateString(OsonContext ctx, int pos, int len)
        {
            ctx.m_osonBuffer.Position(pos);
            int charLen;
            return new OracleJsonString(ctx.m_osonBuffer.ReadString(len, out charLen), charLen);
        }

        /// <summary>
        /// type tells the number object which encoding raw holds; the decoder passes INT, LONG,
        /// NONE or DECIMAL here.
        /// </summary>
        internal override OracleJsonNumber CreateNumber(byte[] raw, TargetType type)
        {
            return new OracleJsonDecimal(raw, type);
        }

        internal override OracleJsonNumber CreateStringNumber(string value)
        {
            return new OracleJsonStringNumber(value);
        }

        internal override OracleJsonNumber CreateDouble(double value)
        {
            return new OracleJsonDouble(value);
        }

        /// <summary>
        /// isId is true only when the decoder saw the identifier type byte 126; the two- and
        /// four-byte length binaries pass false.
        /// </summary>
        internal override Object CreateBinary(byte[] value, bool isId)
        {
            return new OracleJsonBinary(value, isId);
        }

        internal override Object CreateTimestamp(byte[] raw)
        {
            return new OracleJsonTimestamp(raw);
        }

        internal override Object CreateTimestampTZ(byte[] raw)
        {
            return new OracleJsonTimestampTZ(raw);
        }

        internal override OracleJsonNumber CreateFloat(float flt)
        {
            return new OracleJsonFloat(flt);
        }

        internal override Object CreateDate(byte[] raw)
        {
            return new OracleJsonDate(raw);
        }

        internal override Object CreateIntervalYM(byte[] value)
        {
            return new OracleJsonIntervalYM(value);
        }

        internal override Object CreateIntervalDS(byte[] value)
        {
            return new OracleJsonIntervalDS(value);
        }

        internal override Object CreateVector(byte[] raw)
        {
            return new OracleJsonVector(raw);
        }

        /// <summary>
        /// Every stored true, false or null yields the same constant object rather than a new one
        /// per occurrence.
        /// </summary>
        internal override Object CreateTrue()
        {
            return OracleJsonValue.TRUE;
        }

        internal override Object CreateFalse()
        {
            return OracleJsonValue.FALSE;
        }

        internal override Object CreateNull()
        {
            return OracleJsonValue.NULL;
        }
    }
}
