/*
 * Deletes one attribute chosen by an XPath, as one post-processing step. Execute needs at least
 * one argument group, takes the first item of the first group as the XPath, and returns whether an
 * attribute was removed.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Functions
{
    public sealed class RemoveAttribute : IXmlFunctionExecutor
    {
        private readonly Model.Function _function;

        public RemoveAttribute(Model.Function function)
        {
            _function = function;
        }

        public object Execute(XDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);

            var arguments = _function.GetArguments();
            if (arguments is null || !arguments.Any())
            {
                return false;
            }
            else if (arguments.Count() < 1)
            {
                return false;
            }
            var xpath = arguments.ElementAt(0).FirstOrDefault();

            return ExecuteRemoveAttribute(document, Convert.ToString(xpath));
        }

        private static bool ExecuteRemoveAttribute(XDocument document, string xpath)
        {
            // XPathEvaluate returns a node set as an IEnumerable for paths like /Root/Item/@id,
            // and only the first attribute in it is removed. A path that selects elements, or that
            // evaluates to a string or a number, holds no attribute and returns false.
            if (document.XPathEvaluate(xpath) is System.Collections.IEnumerable attributes)
            {
                XAttribute? attribute = attributes.OfType<XAttribute>().FirstOrDefault();
                if (attribute is not null)
                {
                    attribute.Remove();
                    return true;
                }
            }
            return false;
        }
    }
}
