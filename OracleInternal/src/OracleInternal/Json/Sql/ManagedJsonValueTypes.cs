/*
 * Defines leaf JSON value types: a string kept as a char array with its own length, a number kept
 * as text, timestamps with and without zone kept as raw bytes, and a vector kept as raw bytes. The
 * string, timestamp and vector types build ToJsonString by producing their text and passing it to
 * OracleJsonSerializer.SerializeString. The timestamp types encode and decode through
 * OsonPrimitiveConversions, passing the shared ORACLE_FACTORY for error creation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using OracleInternal.Common;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;
using OracleInternal.ServiceObjects;

#pragma warning disable CS1591

namespace OracleInternal.Json.Sql {
    /// <summary>
    /// Json string values in text form
    /// </summary>
    class OracleJsonString : OracleJsonValue {
        private char[] m_value;
        private int strLen;

        internal OracleJsonString(char[] value) {
            m_value = value;
            strLen = value.Length;
        }

        /// <summary>
        /// The array is stored by reference, not copied, so later changes to it show up in this
        /// value. GetCharArrRep returns that same array, which may be longer than strLen.
        /// </summary>
        internal OracleJsonString(char[] value, int length) {
            m_value = value;
            strLen = length;
        }

        /// <summary>
        /// Uses strLen, so a length passed to the two-argument constructor limits the returned text.
        /// </summary>
        internal string GetJsonString() { return new string(m_value, 0, strLen); }

        internal int GetStringLen() { return strLen; }

        internal char[] GetCharArrRep() { return m_value; }

        public override OracleJsonType GetOracleJsonType() {
            return OracleJsonType.STRING;
        }

        public override string ToJsonString() {
            return OracleJsonSerializer.SerializeString(GetJsonString());
        }

        protected IExceptionFactory GetExceptionFactory() {
            return OracleJsonExceptions.ORACLE_FACTORY;
        }
    }
    /// <summary>
    /// String representation of Json number
    /// </summary>
    class OracleJsonStringNumber : OracleJsonDecimal {
        /// <summary>
        /// The text is kept exactly as given, so GetJsonString returns "1.50" with its trailing
        /// zero.
        /// </summary>
        private string m_value;

        internal OracleJsonStringNumber(string value) { m_value = value; }

        internal override string GetJsonString() { return m_value; }

        public override OracleJsonType GetOracleJsonType() {
            return OracleJsonType.DECIMAL;
        }

        /// <summary>
        /// Convert.ToDecimal parses using the invariant culture and throws FormatException or
        /// OverflowException for text it cannot hold.
        /// </summary>
        internal override decimal BigDecimalValue() { return Convert.ToDecimal(m_value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// An IOException raised while appending is rethrown as the coded IO error, with the
        /// exception passed as a message argument.
        /// </summary>
        internal void Serialize(StringBuilder s) {
            try {
                s.Append(m_value);
            } catch (IOException ex) {
                throw OracleJsonExceptions.IO.Create(GetExceptionFactory(), ex);
            }
        }

        internal override TargetType GetTargetType() { return TargetType.NONE; }

    }

    /// <summary>
    /// Json Timestamp values
    /// </summary>
    class OracleJsonTimestamp : OracleJsonValue {

        internal byte[] m_raw;

        /// <summary>
        /// The bytes are kept by reference and are not checked until they are decoded.
        /// </summary>
        internal OracleJsonTimestamp(byte[] raw) { this.m_raw = raw; }

        /// <summary>
        /// ToUniversalTime shifts a Local value to UTC, leaves a Utc value unchanged, and treats an
        /// Unspecified value as local.
        /// </summary>
        internal OracleJsonTimestamp(DateTime instant) {
            this.m_raw = OsonPrimitiveConversions.DateTimeToTimestamp(GetExceptionFactory(),
                instant.ToUniversalTime());
        }

        public override OracleJsonType GetOracleJsonType() {
            return OracleJsonType.TIMESTAMP;
        }

        internal string GetJsonString() {
            return OsonPrimitiveConversions.TimestampToString(GetExceptionFactory(), m_raw);
        }

        public override string ToJsonString() {
            return OracleJsonSerializer.SerializeString(GetJsonString());
        }

        /// <summary>
        /// The decoded DateTime goes through ToUniversalTime before it is returned.
        /// </summary>
        internal DateTime GetDateTime() {
            byte[] bytes = m_raw;
            return OsonPrimitiveConversions.TimestampToLocalDateTime(GetExceptionFactory(), bytes).ToUniversalTime();
        }

        internal byte[] Raw() { return m_raw; }

        internal IExceptionFactory GetExceptionFactory() {
            return OracleJsonExceptions.ORACLE_FACTORY;
        }
    }

    /// <summary>
    /// Json TimestampTZ values
    /// </summary>
    class OracleJsonTimestampTZ : OracleJsonValue {

        internal byte[] m_raw;

        internal OracleJsonTimestampTZ(byte[] raw) {
            m_raw = raw;
        }

        /// <summary>
        /// Encoded with the same DateTimeToTimestamp call as OracleJsonTimestamp; only the text
        /// form uses a separate zone-aware routine.
        /// </summary>
        internal OracleJsonTimestampTZ(DateTime instant) {
            this.m_raw = OsonPrimitiveConversions.DateTimeToTimestamp(GetExceptionFactory(),
                instant.ToUniversalTime());
        }

        public override OracleJsonType GetOracleJsonType() {
            return OracleJsonType.TIMESTAMPTZ;
        }

        internal string GetJsonString() {
            return OsonPrimitiveConversions.TimestampTZToString(GetExceptionFactory(), m_raw);
        }

        public override String ToJsonString() {
            return OracleJsonSerializer.SerializeString(GetJsonString());
        }

        /// <summary>
        /// Decoded with the same routine as the plain timestamp.
        /// </summary>
        internal DateTime GetDateTime() {
            byte[] bytes = m_raw;
            return OsonPrimitiveConversions.TimestampToLocalDateTime(GetExceptionFactory(), bytes).ToUniversalTime();
        }

        internal byte[] Raw() { return m_raw; }

        internal IExceptionFactory GetExceptionFactory() {
            return OracleJsonExceptions.ORACLE_FACTORY;
        }

    }

    /// <summary>
    /// Json vector values
    /// </summary>
    class OracleJsonVector : OracleJsonValue {
        private byte[] m_raw;

        internal OracleJsonVector(byte[] raw) {
            m_raw = raw;
        }

        /// <inheritdoc />
        public override OracleJsonType GetOracleJsonType() {
            return OracleJsonType.VECTOR;
        }

        /// <inheritdoc />
        public override String ToJsonString() {
            return OracleJsonSerializer.SerializeString(GetJsonString());
        }

        internal string GetJsonString() {
            // OracleVectorImpl turns the raw bytes into text, and ToJsonString then quotes that
            // text.
            return OracleVectorImpl.GetVectorAsString(m_raw);
        }
    }

}
