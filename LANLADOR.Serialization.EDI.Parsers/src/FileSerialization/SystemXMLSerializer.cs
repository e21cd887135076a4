/*
 * Opens a file and deserializes its XML into T. A new XmlSerializer is built for the type on each
 * call, and the file stream is closed afterward.
 */
using System.IO;
using System.Xml.Serialization;

namespace LANLADOR.FileSerialization.XML.Microsoft
{
    /// <summary>
    /// Reads objects from XML files with System.Xml.Serialization.
    /// </summary>
    public sealed class SystemXMLSerializer
    {
        public static SystemXMLSerializer Default { get; } = new SystemXMLSerializer();

        public T DeserializeFromFile<T>(string path)
        {
            using var stream = File.OpenRead(path);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
