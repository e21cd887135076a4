/*
 * Builds the XML wrap formatter's settings from an options bag. The options constructor copies the
 * entry keyed "SchemaFile" when the options, their property map and that entry are all present;
 * otherwise SchemaFile stays null.
 */
using LANLADOR.Configuration.Abstractions;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter
{
    public sealed class Configuration : IConfiguration
    {
        public string SchemaFile { get; set; }

        public Configuration()
        {
        }

        public Configuration(IFormatterOptions formatterOptions)
        {
            if (formatterOptions is not null)
            {
                var properties = formatterOptions.GetProperties();
                if (properties is not null && properties.Count > 0)
                {
                    if (properties.TryGetValue(nameof(SchemaFile), out var prop) && prop is not null)
                    {
                        // Any non-null value is accepted and turned into text through its own
                        // ToString.
                        SchemaFile = prop.ToString();
                    }
                }
            }
        }
    }
}
