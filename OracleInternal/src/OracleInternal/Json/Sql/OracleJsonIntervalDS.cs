/*
 * Holds a day-to-second interval as raw bytes, created either from bytes as given or from a
 * TimeSpan. It converts back to a TimeSpan or to text through OsonPrimitiveConversions, and
 * ToJsonString wraps the text as a JSON string.
 */
using System;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;

namespace OracleInternal.Json.Sql
{
    internal class OracleJsonIntervalDS : OracleJsonValue
    {
        internal const int INTERVALDS_LEN = 11;

        private byte[] m_raw;

        internal OracleJsonIntervalDS(byte[] raw)
        {
          m_raw = raw;
        }

        internal OracleJsonIntervalDS(TimeSpan d)
        {
          m_raw = OsonPrimitiveConversions.DurationToIntervalDS(d);
        }

        /// <summary>
        /// Returns the OracleJsonTypeINTERVALDS
        /// </summary>
        public override OracleJsonType GetOracleJsonType()
        {
            return OracleJsonType.INTERVALDS;
        }

        /// <summary>
        /// Converts the target ds interval data into json string
        /// </summary>
        /// <returns></returns>
        public override String ToJsonString()
        {
            return OracleJsonSerializer.SerializeString(GetJsonString());
        }

        internal string GetJsonString()
        {
            return OsonPrimitiveConversions.SerializeIntervalDS(OracleJsonExceptions.ORACLE_FACTORY, Raw());
        }

        internal byte[] Raw()
        {
            return m_raw;
        }

        internal TimeSpan GetDuration()
        {
            return OsonPrimitiveConversions.IntervalDSToDuration(Raw());
        }

        /// <summary>
        /// Converts a TimeSpan to text without building an instance, going through the same raw
        /// form as the constructor, so the output matches GetJsonString for an equal value. Errors
        /// are reported through the caller's factory instead of the shared Oracle one.
        /// </summary>
        internal static string SerializeDuration(TimeSpan d, IExceptionFactory f)
        {
            byte[] raw = OsonPrimitiveConversions.DurationToIntervalDS(d);
            return OsonPrimitiveConversions.SerializeIntervalDS(f, raw);
        }

        internal OracleJsonIntervalDS GetINTERVALDS()
        {
            return this;
        }
    }
}
