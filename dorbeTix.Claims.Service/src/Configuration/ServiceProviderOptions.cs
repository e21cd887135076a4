/*
 * Binds the settings of one named service provider: the API it uses and its formatters, each with
 * a type, target and properties.
 */
using System.Xml.Serialization;

namespace dorbeTix.Claims.Service.Configuration
{
    internal class ServiceProviderOptions
    {
        /// <summary>
        /// Gets the configuration node name.
        /// </summary>
        public const string NODE = "ServiceProvider";

        public string ActiveApi { get; set; }
        public string Name { get; set; }
        public FormatterOptions[] Formatters { get; set; }
    }
}
