/*
 * Formatter that loads its EDISchema from the XML file named by configuration.SchemaFile, after
 * passing that path through FormatPath, while the base constructor is being called; a failure to
 * load therefore surfaces from the constructor.
 */
using LANLADOR.FileSerialization.XML.Microsoft;
using LANLADOR.Formatting.Abstractions.Generic;
using LANLADOR.Serialization.EDI.Abstractions;
using Microsoft.Extensions.Logging;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter;

public sealed class XmlTemplateFormatter : Formatter
{
    public XmlTemplateFormatter(Configuration configuration): base(SystemXMLSerializer.Default.DeserializeFromFile<Schema.EDISchema>
        (LANLADOR.Path.Utils.FormatPath(configuration.SchemaFile)))
    {
    }

    public XmlTemplateFormatter(Configuration configuration, ILogger logger): base(
        SystemXMLSerializer.Default.DeserializeFromFile<Schema.EDISchema>
        (LANLADOR.Path.Utils.FormatPath(configuration.SchemaFile)), logger)
    {
    }
}
