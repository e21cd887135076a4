/*
 * Sets one attribute in the XML document from two schema arguments: an XPath, then the new value.
 * Execute checks and extracts the arguments, and ExecuteSetAttributeValue applies them, returning
 * a bool that a condition can compare.
 */
using dorbeTix.Relay.Formatters.Model;
using System.Collections;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter.Functions;

public class SetAttributeValue : IXmlFunctionExecutor
{
	private readonly Function _function;
	public SetAttributeValue(Function function)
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
		// With fewer than two arguments the step returns false instead of throwing, and arguments
		// past the second are ignored.
		if (argCount < 2)
		{
			return false;
		}

		var arg1 = extractedArguments.ElementAt(0).FirstOrDefault();
		var arg2 = extractedArguments.ElementAt(1).FirstOrDefault();

		return ExecuteSetAttributeValue(document, Convert.ToString(arg1), Convert.ToString(arg2));
	}

	/// <summary>
	/// Sets the value of the first attribute the XPath selects.
	/// </summary>
	private static bool ExecuteSetAttributeValue(XDocument document, string xpath, string value)
	{
		// A number, boolean or string result holds no XAttribute, so it ends in false.
		var result = document.XPathEvaluate(xpath) as IEnumerable;

		if (result != null)
		{
			var attribute = result.OfType<XAttribute>().FirstOrDefault();

			if (attribute != null)
			{
				// A null value here would make the setter throw, which ExecuteFunction catches and
				// logs.
				attribute.Value = value;
				return true;
			}
		}

		return false;
	}
}
