/*
 * Removes the first element matched by an XPath, together with its whole subtree. The XPath is the
 * first comma piece of the first argument.
 */
using dorbeTix.Relay.Formatters.Model;
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter.Functions;

public sealed class RemoveElement : IXmlFunctionExecutor
{
	private readonly Function _function;
	public RemoveElement(Function function)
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
		if (argCount < 1)
		{
			return false;
		}

		var arg1 = extractedArguments.ElementAt(0).FirstOrDefault();

		return ExecuteRemoveElement(document, Convert.ToString(arg1));
	}

	/// <summary>
	/// Returns false when nothing matches, so a missing element is not treated as an error.
	/// </summary>
	private static bool ExecuteRemoveElement(XDocument document, string xpath)
	{
		var element = document.XPathSelectElement(xpath);
		if (element == null)
		{
			return false;
		}

		element.Remove();
		return true;
	}
}
