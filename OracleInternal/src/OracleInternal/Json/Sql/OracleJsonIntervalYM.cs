/*
 * Holds a year-to-month interval as raw bytes, created either from bytes as given or from a
 * Period. It converts back to a Period or to text through OsonPrimitiveConversions, and
 * ToJsonString wraps the text as a JSON string.
 */
using System;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;

namespace OracleInternal.Json.Sql
{
    internal class OracleJsonIntervalYM : OracleJsonValue
    {
        internal const int INTERVALYM_LEN = 5;
        private byte[] m_raw;

        internal OracleJsonIntervalYM(byte[] raw)
        {
            m_raw = raw;
        }

        /// <summary>
        /// Errors in converting the Period are reported through the shared Oracle exception
        /// factory.
        /// </summary>
        internal OracleJsonIntervalYM(Period p)
        {
            m_raw = OsonPrimitiveConversions.PeriodToIntervalYM(OracleJsonExceptions.ORACLE_FACTORY, p);
        }

        /// <summary>
        /// Returns OracleJsonType.INTERVALYM
        /// </summary>
        public override OracleJsonType GetOracleJsonType()
        {
            return OracleJsonType.INTERVALYM;
        }

        /// <summary>
        /// Converts the target ym interval data into json string
        /// </summary>
        /// <returns>string</returns>
        public override String ToJsonString()
        {
            return OracleJsonSerializer.SerializeString(GetJsonString());
        }

        internal string GetJsonString()
        {
            return OsonPrimitiveConversions.SerializeIntervalYM(OracleJsonExceptions.ORACLE_FACTORY, Raw());
        }

        internal byte[] Raw()
        {
            return m_raw;
        }

        internal Period GetPeriod()
        {
            return OsonPrimitiveConversions.IntervalYMToPeriod(Raw());
        }

        /// <summary>
        /// Turns a Period into text without creating an instance, using the caller's factory for
        /// both the raw conversion and the serialization, so the text matches GetJsonString for an
        /// equal value.
        /// </summary>
        internal static string SerializePeriod(Period p, IExceptionFactory f) 
        {
            byte[] raw = OsonPrimitiveConversions.PeriodToIntervalYM(f, p);
            return OsonPrimitiveConversions.SerializeIntervalYM(f, raw);
        }

        internal OracleJsonIntervalYM GetINTERVALYM()
        {
            return this;
        }

    }
}
