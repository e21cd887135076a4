/*
 * Renames one attribute chosen by an XPath, as one post-processing step. Execute reads the XPath,
 * which must select an attribute such as /Root/@old, and the new name from the first two argument
 * groups. It returns false when there are fewer than two groups or when no attribute matches.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Functions
{
    public sealed class RenameAttribute : IXmlFunctionExecutor
    {
        private readonly Model.Function _function;

        public RenameAttribute(Model.Function function)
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

            return ExecuteRenameAttribute(document, Convert.ToString(xpath), Convert.ToString(name));
        }

        private static bool ExecuteRenameAttribute(XDocument document, string xpath, string name)
        {
            if (document.XPathEvaluate(xpath) is System.Collections.IEnumerable attributes)
            {
                XAttribute? attribute = attributes.OfType<XAttribute>().FirstOrDefault();
                if (attribute is not null)
                {
                    // XAttribute names are read-only, so the attribute is replaced instead of
                    // renamed. The parent is captured first because Remove clears Parent.
                    XElement? parent = attribute.Parent;
                    attribute.Remove();
                    // The value is kept, but the new attribute goes to the end of the parent's
                    // attribute list, so the attribute order can change.
                    XAttribute newAttribute = new(name, attribute.Value);
                    parent!.Add(newAttribute);
                    return true;
                }
            }
            return false;
        }
    }
}
