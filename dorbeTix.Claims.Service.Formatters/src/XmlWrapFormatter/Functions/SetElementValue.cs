/*
 * Overwrites the text of the first element matched by an XPath, as one post-processing step.
 * Execute reads the XPath and the new value from the first two argument groups. It returns false
 * when there are fewer than two groups or when no element matches.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Functions
{
    public class SetElementValue : IXmlFunctionExecutor
    {
        private readonly Model.Function _function;

        public SetElementValue(Model.Function function)
        {
            _function = function;
        }

        public object Execute(XDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);

            var arguments = _function.GetArguments();
            if(arguments is null || !arguments.Any())
            {
                return false;
            }
            else if(arguments.Count() < 2)
            {
                return false;
            }
            var xpath = arguments.ElementAt(0).FirstOrDefault();
            var value = arguments.ElementAt(1).FirstOrDefault();

            return ExecuteSetElementValue(document, Convert.ToString(xpath), Convert.ToString(value));
        }

        private static bool ExecuteSetElementValue(XDocument document, string xpath, string value)
        {
            XElement? element = document.XPathSelectElement(xpath);
            if (element is null)
            {
                return false;
            }
            // Setting Value replaces every existing child node, including child elements, with a
            // single text node.
            element.Value = value;
            return true;
        }
    }
}
