/*
 * Renames the first element matched by an XPath. The arguments are the XPath and the new name; the
 * element's attributes, children and position stay unchanged.
 */
using dorbeTix.Relay.Formatters.Model;
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter.Functions;

public sealed class RenameElement : IXmlFunctionExecutor
{
	private readonly Function _function;
	public RenameElement(Function function)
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

		return ExecuteRenameElement(document, Convert.ToString(arg1), Convert.ToString(arg2));
	}

	private static bool ExecuteRenameElement(XDocument document, string xpath, string name)
	{
		var element = document.XPathSelectElement(xpath);
		if (element == null)
		{
			return false;
		}

		// The string converts to an XName, so a plain name puts the element in no namespace, while
		// the "{uri}local" form sets one.
		element.Name = name;

		return true;
	}
}
