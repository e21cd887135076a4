using System.Text.Json;

namespace LANLADOR.Serialization.Json.Microsoft
{
    /// <summary>
    /// The System.Text.Json options a serializer works with.
    /// </summary>
    public class SystemTextJsonSerializerConfiguration
    {
        public JsonSerializerOptions Options { get; set; } = new JsonSerializerOptions();
    }
}
