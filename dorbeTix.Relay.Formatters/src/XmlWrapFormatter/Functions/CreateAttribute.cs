/*
 * Adds an attribute to the first element matched by an XPath. The arguments are the XPath, the
 * attribute name and an optional value. Only the first comma piece of each argument is used, and
 * any arguments past three are ignored.
 */
using dorbeTix.Relay.Formatters.Model;
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter.Functions;

public sealed class CreateAttribute : IXmlFunctionExecutor
{
	private readonly Function _function;
	public CreateAttribute(Function function)
	{
		_function = function;
	}
	/// <summary>
	/// Returns false, boxed, when fewer than two arguments are given or when no element matches.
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
			return ExecuteCreateAttribute(document, Convert.ToString(arg1), Convert.ToString(arg2));
		}

		var arg3 = extractedArguments.ElementAt(2).FirstOrDefault();

		return ExecuteCreateAttribute(document, Convert.ToString(arg1), Convert.ToString(arg2), Convert.ToString(arg3));
	}

	private static bool ExecuteCreateAttribute(XDocument document, string xpath, string name, string value = null)
	{
		var element = document.XPathSelectElement(xpath);
		if (element == null)
		{
			return false;
		}

		// The attribute starts with an empty value, so an empty or missing third argument still
		// adds it. Adding a name the element already has makes XElement.Add throw, and the
		// formatter logs that failure.
		var attribute = new XAttribute(name, string.Empty);

		if (!string.IsNullOrEmpty(value))
		{
			attribute.Value = value;
		}

		element.Add(attribute);

		return true;
	}
}
