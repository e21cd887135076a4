/*
 * One schema rule: the Id attribute is matched against document segment ids ignoring case, and the
 * Function child elements run in order on each match.
 */
using dorbeTix.Relay.Formatters.Model;
using System.Xml.Serialization;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Schema;

[XmlType(TypeName = "Segment")]
public sealed class Segment
{
    #region Public Properties

    [XmlElement("Function")]
    public Function[] Functions { get; set; }

    [XmlAttribute]
    public string Id { get; set; }

    #endregion Public Properties
}
