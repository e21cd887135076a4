/*
 * Appends a new child element, with optional text, to the first element matched by an XPath. The
 * arguments are the XPath, the element name and an optional value. Only the first comma piece of
 * each argument is read.
 */
using dorbeTix.Relay.Formatters.Model;
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter.Functions;

public sealed class CreateElement : IXmlFunctionExecutor
{
	private readonly Function _function;
	public CreateElement(Function function)
	{
		_function = function;
	}
	/// <summary>
	/// Returns false, boxed, when fewer than two arguments are given or when no element matches;
	/// otherwise it returns the result of the insert.
	/// </summary>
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

		if (argCount == 2)
		{
			return ExecuteCreateElement(document, Convert.ToString(arg1), Convert.ToString(arg2));
		}

		var arg3 = extractedArguments.ElementAt(2).FirstOrDefault();

		return ExecuteCreateElement(document, Convert.ToString(arg1), Convert.ToString(arg2), Convert.ToString(arg3));
	}

	private static bool ExecuteCreateElement(XDocument document, string xpath, string name, string value = null)
	{
		var element = document.XPathSelectElement(xpath);
		if (element == null)
		{
			return false;
		}

		var e = new XElement(name);

		if (!string.IsNullOrEmpty(value))
		{
			e.Value = value;
		}

		// The new element goes after any existing children of the target.
		element.Add(e);

		return true;
	}
}
