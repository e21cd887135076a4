/*
 * Adds a new attribute to the first element matched by an XPath, as one post-processing step.
 * Execute reads the XPath, the attribute name and an optional value from the step's argument
 * groups and passes them to the helper. It returns false when there are fewer than two groups or
 * when no element matches.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Functions
{
    public sealed class CreateAttribute : IXmlFunctionExecutor
    {
        private readonly Model.Function _function;

        public CreateAttribute(Model.Function function)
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
            // is cut at the comma. For example, a value "a,b" sets "a".
            var xpath = arguments.ElementAt(0).FirstOrDefault();
            var name = arguments.ElementAt(1).FirstOrDefault();
           
            if(arguments.Count() == 2)
            {
                return ExecuteCreateAttribute(document, Convert.ToString(xpath), Convert.ToString(name), null);
            }
            else // as null check is done for all predecessors, it is safe to assume that the argument is present.
            {
                var value = arguments.ElementAt(2).FirstOrDefault();
                return ExecuteCreateAttribute(document, Convert.ToString(xpath), Convert.ToString(name), Convert.ToString(value));
            }
        }

        private static bool ExecuteCreateAttribute(XDocument document, string xpath, string name, string? value = null)
        {
            XElement? element = document.XPathSelectElement(xpath);
            if (element is null)
            {
                return false;
            }
            // The attribute is created empty, so a missing or empty value still adds the attribute
            // with an empty value.
            XAttribute attribute = new(name, string.Empty);
            if(!string.IsNullOrEmpty(value))
            {
                attribute.Value = value!;
            }
            // XElement.Add throws InvalidOperationException if the element already has an
            // attribute with this name. The Formatter catches that exception and logs it.
            element.Add(attribute);
            return true;
        }
    }
}
