/*
 * Overwrites the value of one attribute chosen by an XPath, as one post-processing step. Execute
 * reads the XPath and the new value from the first two argument groups. It returns false when
 * there are fewer than two groups or when no attribute matches.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Functions
{
    public class SetAttributeValue : IXmlFunctionExecutor
    {
        private readonly Model.Function _function;

        public SetAttributeValue(Model.Function function)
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

            return ExecuteSetAttributeValue(document, Convert.ToString(xpath), Convert.ToString(value));
        }

        private static bool ExecuteSetAttributeValue(XDocument document, string xpath, string value)
        {
            // Only the first attribute in the node set is changed, for a path like /Root/Item/@id.
            // Paths that select elements, or that evaluate to strings or numbers, yield no
            // attribute and return false.
            if (document.XPathEvaluate(xpath) is System.Collections.IEnumerable attributes)
            {
                XAttribute? attribute = attributes.OfType<XAttribute>().FirstOrDefault();
                if (attribute is not null)
                {
                    attribute.Value = value;
                    return true;
                }
            }
            return false;
        }
    }
}
