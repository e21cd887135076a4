/*
 * Declares a function run over an XML document, returning an untyped object.
 */
using System.Xml.Linq;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter;

public interface IXmlFunctionExecutor
{
    object Execute(XDocument document);
}
