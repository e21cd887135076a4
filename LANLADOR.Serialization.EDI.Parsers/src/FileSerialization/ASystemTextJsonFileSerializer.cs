using System.IO;
using System.Text.Json;
using LANLADOR.Serialization.Json.Microsoft;

namespace LANLADOR.FileSerialization.Json.Microsoft
{
    /// <summary>
    /// Reads objects from JSON files with System.Text.Json; a null Configuration means the default
    /// options.
    /// </summary>
    public abstract class ASystemTextJsonFileSerializer
    {
        public static ASystemTextJsonFileSerializer Default { get; } = new DefaultSerializer();

        public SystemTextJsonSerializerConfiguration Configuration { get; protected set; }

        public T DeserializeFromFile<T>(string path)
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, this.Configuration?.Options);
        }

        private sealed class DefaultSerializer : ASystemTextJsonFileSerializer
        {
        }
    }
}
