/*
 * Declares the constructors a decoder needs to turn OSON type bytes into values, one per JSON
 * scalar kind plus arrays, objects and the three literals. An implementation decides which objects
 * represent each decoded kind, while the decoder only supplies positions, lengths or copied bytes.
 */
using OracleInternal.Json.Sql;

namespace OracleInternal.Json.Binary
{
    abstract class OsonValueFactory
    {
        internal abstract OsonAbstractArray CreateArray(OsonContext ctx, int pos);
        internal abstract OsonAbstractObject CreateObject(OsonContext ctx, int pos);
        internal abstract object CreateString(OsonContext ctx, int pos, int len);
        /// <summary>
        /// type tells the number object which encoding raw holds; the decoder in OsonStructure
        /// passes INT, LONG, NONE or DECIMAL.
        /// </summary>
        internal abstract OracleJsonNumber CreateNumber(byte[] raw, TargetType type);
        internal abstract OracleJsonNumber CreateStringNumber(string value);
        internal abstract OracleJsonNumber CreateDouble(double value);
        internal abstract object CreateBinary(byte[] values, bool isId);
        internal abstract object CreateTimestamp(byte[] raw);
        internal abstract object CreateTimestampTZ(byte[] raw);
        internal abstract OracleJsonNumber CreateFloat(float flt);
        internal abstract object CreateDate(byte[] raw);
        internal abstract object CreateIntervalYM(byte[] raw);
        internal abstract object CreateIntervalDS(byte[] raw);
        internal abstract object CreateVector(byte[] raw);
        internal abstract object CreateTrue();
        internal abstract object CreateFalse();
        internal abstract object CreateNull();
    }
}
