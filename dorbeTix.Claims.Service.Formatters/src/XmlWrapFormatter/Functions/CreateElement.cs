/*
 * Adds a new child element under the first element matched by an XPath, as one post-processing
 * step. Execute reads the XPath, the new element's name and an optional text value from the step's
 * argument groups. It returns false when there are fewer than two groups or when no element
 * matches.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Functions
{
    public sealed class CreateElement : IXmlFunctionExecutor
    {
        private readonly Model.Function _function;

        public CreateElement(Model.Function function)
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
            else if (arguments.Count() < 2)
            {
                return false;
            }
            // Only the first item of each group is used, so a quoted argument containing a comma
            // is cut at the comma.
            var xpath = arguments.ElementAt(0).FirstOrDefault();
            var name = arguments.ElementAt(1).FirstOrDefault();
            
            if(arguments.Count() == 2)
            {
                return ExecuteCreateElement(document, Convert.ToString(xpath), Convert.ToString(name), null);
            }
            else // as null check is done for all predecessors, it is safe to assume that the argument is present.
            {
                var value = arguments.ElementAt(2).FirstOrDefault();
                return ExecuteCreateElement(document, Convert.ToString(xpath), Convert.ToString(name), Convert.ToString(value));
            }
        }

        private static bool ExecuteCreateElement(XDocument document, string xpath, string name, string? value = null)
        {
            XElement? element = document.XPathSelectElement(xpath);
            if (element is null)
            {
                return false;
            }
            XElement createdElement = new(name);
            if(!string.IsNullOrEmpty(value))
            {
                createdElement.Value = value!;
            }
            // The new element is appended as the last child of the match. With arguments "/Root"
            // "Status" "Open", Root gains <Status>Open</Status> at its end.
            element.Add(createdElement);
            return true;
        }
    }
}
