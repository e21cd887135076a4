/*
 * Removes one attribute picked by an XPath that selects attributes, such as "/Env/@id". Only the
 * first argument is read, and only its first comma piece.
 */
using dorbeTix.Relay.Formatters.Model;
using System.Collections;
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter.Functions;

public sealed class RemoveAttribute : IXmlFunctionExecutor
{
	private readonly Function _function;
	public RemoveAttribute(Function function)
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

		return ExecuteRemoveAttribute(document, Convert.ToString(arg1));
	}

	private static bool ExecuteRemoveAttribute(XDocument document, string xpath)
	{
		// XPathEvaluate can return a node set, a string, a number or a bool. Any result that holds
		// no XAttribute ends in false.
		var result = document.XPathEvaluate(xpath) as IEnumerable;

		if (result != null)
		{
			// When the XPath matches several attributes, only the first one is removed.
			var attribute = result.OfType<XAttribute>().FirstOrDefault();
			if (attribute != null)
			{
				attribute.Remove();
				return true;
			}
		}

		return false;
	}
}
