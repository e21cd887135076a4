/*
 * Schema entry whose Id attribute picks document segments, matched ignoring case, and whose
 * Function elements run on each of them.
 */
using System.Xml.Serialization;
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Schema;

[XmlType("Segment")]
public sealed class Segment
{
    [XmlAttribute]
    public string Id { get; set; } = null!;

    [XmlElement("Function")]
    public Function[] Functions { get; set; } = null!;
}
