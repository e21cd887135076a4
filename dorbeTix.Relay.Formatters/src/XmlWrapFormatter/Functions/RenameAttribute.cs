/*
 * Renames the first attribute matched by an XPath. The arguments are an attribute-selecting XPath
 * and the new name.
 */
using dorbeTix.Relay.Formatters.Model;
using System.Collections;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter.Functions;

public sealed class RenameAttribute : IXmlFunctionExecutor
{
	private readonly Function _function;
	public RenameAttribute(Function function)
	{
		_function = function;
	}
	public object Execute(XDocument document)
	{
		ArgumentNullException.ThrowIfNull(document, nameof(document));
		var extractedArguments = _function.GetArguments();

		if (extractedArguments == null || !extractedArguments.Any())
		{
			return false;
		}

		var argCount = extractedArguments.Count();
		if (argCount < 2)
		{
			return false;
		}

		var arg1 = extractedArguments.ElementAt(0).FirstOrDefault();
		var arg2 = extractedArguments.ElementAt(1).FirstOrDefault();

		return ExecuteRenameAttribute(document, Convert.ToString(arg1), Convert.ToString(arg2));
	}

	/// <summary>
	/// An XAttribute's name cannot be changed, so the attribute is removed and a copy with the same
	/// value and the new name is added back; the copy lands at the end of the parent's attributes.
	/// </summary>
	private static bool ExecuteRenameAttribute(XDocument document, string xpath, string name)
	{
		var result = document.XPathEvaluate(xpath) as IEnumerable;

		if (result != null)
		{
			var attribute = result.OfType<XAttribute>().FirstOrDefault();

			if (attribute != null)
			{
				// The parent is read before Remove, because Remove detaches the attribute and
				// clears its Parent.
				var parent = attribute.Parent;
				attribute.Remove();

				var newAttribute = new XAttribute(name, attribute.Value);
				parent.Add(newAttribute);
				return true;
			}
		}

		return false;
	}
}
