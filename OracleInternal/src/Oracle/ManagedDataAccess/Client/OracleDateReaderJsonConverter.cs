/*
 * Serializes an OracleDataReader to JSON for System.Text.Json by passing the writer to the
 * reader's own ToJsonString method.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oracle.ManagedDataAccess.Client
{
    internal class OracleDateReaderJsonConverter : JsonConverter<OracleDataReader>
    {
        public override OracleDataReader Read(ref Utf8JsonReader reader, 
            Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotImplementedException();
        }

        public override void Write(Utf8JsonWriter writer, OracleDataReader reader,
            JsonSerializerOptions options)
        {
            // The reader writes straight into the serializer's writer, and the options are not
            // passed on.
            reader.ToJsonString(writer);
        }
    }
}
