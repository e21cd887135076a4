/*
 * Deserialized wrapper template: the format string for wrapping and the ordered post-processing
 * steps.
 */
using dorbeTix.Relay.Formatters.Model;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter.Schema;
public class XmlDocumentWrapperSchema
{
	public XmlDocumentWrapperSchema()
	{
	}

	public string DataFormat
	{
		get;
		set;
	}

	public Function[] Postprocess
	{
		get;
		set;
	}
}
