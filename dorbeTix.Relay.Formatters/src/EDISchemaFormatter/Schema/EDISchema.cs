/*
 * Root of the XML rule schema: each repeated Segment element becomes one entry, and Formatter
 * applies the entries in file order.
 */
using System.Xml.Serialization;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Schema;

public class EDISchema
{
    #region Public Properties

    [XmlElement("Segment")]
    public Segment[] Segments { get; set; }

    #endregion Public Properties
}
