/*
 * Holds one lazily created, shared System.Text.Json file serializer for the app, given a default
 * configuration when the base constructor leaves none.
 */
using LANLADOR.FileSerialization.Json.Microsoft;
using LANLADOR.Serialization.Json.Microsoft;

namespace Claims.SeltaNor.SFTP.Serialization
{
    internal sealed class AppJsonSerializer : ASystemTextJsonFileSerializer
    {
        private static AppJsonSerializer? _sSelf;
        public new static AppJsonSerializer Default => _sSelf ??= new AppJsonSerializer();

        public AppJsonSerializer() : base()
        {
            Configuration ??= new SystemTextJsonSerializerConfiguration();
        }
    }
}
