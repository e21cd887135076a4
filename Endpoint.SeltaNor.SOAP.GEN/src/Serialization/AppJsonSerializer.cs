/*
 * Provides a shared, lazily created JSON file serializer through Default, which hides the base
 * class's Default.
 */
using LANLADOR.FileSerialization.Json.Microsoft;
using LANLADOR.Serialization.Json.Microsoft;

namespace Endpoint.SeltaNor.SOAP.GEN.Serialization
{
    internal sealed class AppJsonSerializer : ASystemTextJsonFileSerializer
    {
        private static AppJsonSerializer? _sSelf;
        public new static AppJsonSerializer Default => _sSelf ??= new AppJsonSerializer();

        public AppJsonSerializer() : base()
        {
            // Fills in a default configuration only when the base constructor left none.
            Configuration ??= new SystemTextJsonSerializerConfiguration();
        }
    }
}
