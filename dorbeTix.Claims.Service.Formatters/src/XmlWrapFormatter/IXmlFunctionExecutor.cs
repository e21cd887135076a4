using System.Xml.Linq;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter;

/// <summary>
/// A post-processing step run on the whole wrapped XML document.
/// </summary>
public interface IXmlFunctionExecutor
{
    object Execute(XDocument document);
}
