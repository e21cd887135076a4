/*
 * Formatter whose schema is read from the XML file named by configuration.SchemaFile, after the
 * path passes through Utils.FormatPath. The file is read and deserialized inside the constructor
 * call, so a missing or malformed file fails when the formatter is constructed, not on the first
 * Format.
 */
using LANLADOR.FileSerialization.XML.Microsoft;
using LANLADOR.Path;
using dorbeTix.Relay.Formatters.EDISchemaFormatter.Schema;
using Microsoft.Extensions.Logging;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter;

public sealed class XmlTemplateFormatter : Formatter
{
    #region Public Constructors

    public XmlTemplateFormatter(Configuration configuration) : base(SystemXMLSerializer.Default.DeserializeFromFile<EDISchema>(Utils.FormatPath(configuration.SchemaFile)))
    {
    }

    public XmlTemplateFormatter(Configuration configuration, ILogger logger) : base(SystemXMLSerializer.Default.DeserializeFromFile<EDISchema>(Utils.FormatPath(configuration.SchemaFile)), logger)
    {
    }

    #endregion Public Constructors
}
