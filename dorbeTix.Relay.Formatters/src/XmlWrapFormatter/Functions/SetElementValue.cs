/*
 * Sets the text of the first element matched by an XPath. The arguments are the XPath and the new
 * text, and only the first comma piece of each is used.
 */
using dorbeTix.Relay.Formatters.Model;
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter.Functions;

public class SetElementValue : IXmlFunctionExecutor
{
	private readonly Function _function;
	public SetElementValue(Function function)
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

		return ExecuteSetElementValue(document, Convert.ToString(arg1), Convert.ToString(arg2));
	}

	private static bool ExecuteSetElementValue(XDocument document, string xpath, string value)
	{
		var element = document.XPathSelectElement(xpath);
		if (element == null)
		{
			return false;
		}

		// Setting Value replaces all child nodes, including child elements, with a single text
		// node.
		element.Value = value;

		return true;
	}
}
