/*
 * XML root whose repeated Segment elements deserialize, in order, into Segments.
 */
using System.Xml.Serialization;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Schema;

public class EDISchema
{
    [XmlElement("Segment")]
    public Segment[] Segments { get; set; } = null!;
}
