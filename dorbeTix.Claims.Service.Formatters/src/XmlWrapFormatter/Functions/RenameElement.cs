/*
 * Renames the first element matched by an XPath, as one post-processing step. Execute reads the
 * XPath and the new name from the first two argument groups. It returns false when there are fewer
 * than two groups or when no element matches.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Functions
{
    public sealed class RenameElement : IXmlFunctionExecutor
    {
        private readonly Model.Function _function;

        public RenameElement(Model.Function function)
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
            var xpath = arguments.ElementAt(0).FirstOrDefault();
            var name = arguments.ElementAt(1).FirstOrDefault();

            return ExecuteRenameElement(document, Convert.ToString(xpath), Convert.ToString(name));
        }

        private static bool ExecuteRenameElement(XDocument document, string xpath, string name)
        {
            XElement? element = document.XPathSelectElement(xpath);
            if (element is null)
            {
                return false;
            }
            // The element keeps its children, attributes and position. Because the string converts
            // to an XName, a name written as {namespace}local also moves the element into that
            // namespace.
            element.Name = name;
            return true;
        }
    }
}
