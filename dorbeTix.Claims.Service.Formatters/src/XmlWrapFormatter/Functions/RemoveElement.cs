/*
 * Deletes the first element matched by an XPath, as one post-processing step. Execute needs at
 * least one argument group, takes its first item as the XPath, and returns false when nothing
 * matches.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Functions
{
    public sealed class RemoveElement : IXmlFunctionExecutor
    {
        private readonly Model.Function _function;

        public RemoveElement(Model.Function function)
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

            return ExecuteRemoveElement(document, Convert.ToString(xpath));
        }

        private static bool ExecuteRemoveElement(XDocument document, string xpath)
        {
            XElement? element = document.XPathSelectElement(xpath);
            if (element is null)
            {
                return false;
            }
            // The element is removed together with its attributes and all of its descendants.
            element.Remove();
            return true;
        }
    }
}
