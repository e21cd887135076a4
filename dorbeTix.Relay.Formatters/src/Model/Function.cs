/*
 * Describes one named post-processing step, with a quoted argument string, an expected result and
 * nested condition steps, as read from XML attributes and elements. GetArguments turns the
 * argument string into groups that the executors read by position.
 */
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace dorbeTix.Relay.Formatters.Model;

public sealed class Function
{
	public Function()
	{
	}

	public Function(Function function)
	{
		if (function != null)
		{
			this.Arguments = function.Arguments;
			if (function.Conditions != null)
			{
				// Each condition is rebuilt through this same constructor, so nested conditions at
				// every depth become new Function objects rather than shared references.
				this.Conditions = function.Conditions.Select(x => new Function(x)).ToArray();
			}
			this.Name = function.Name;
			this.Result = function.Result;
		}
	}

	[XmlAttribute]
	public string Arguments
	{
		get;
		set;
	}
	public Function[] Conditions
	{
		get;
		set;
	}
	[XmlAttribute]
	public string Name
	{
		get;
		set;
	}
	[XmlAttribute]
	public string Result
	{
		get;
		set;
	}

	/// <summary>
	/// Only text inside double quotes counts, and a comma splits it into pieces; for example
	/// "/a/b","id","1,2" gives three groups: [/a/b], [id] and [1, 2].
	/// </summary>
	public IEnumerable<IEnumerable<object>> GetArguments()
	{
		if (string.IsNullOrEmpty(this.Arguments))
			return Array.Empty<IEnumerable<object>>();

		var pattern = @"\""([^\""]*)\""";
		var matches = Regex.Matches(this.Arguments, pattern);
		if (matches.Count <= 0)
			return Array.Empty<IEnumerable<object>>();

		var arguments = new List<IEnumerable<object>>();

		foreach (Match match in matches)
		{
			if (match.Groups[1].Value.Contains(','))
			{
				arguments.Add(match.Groups[1].Value.Split(','));
			}
			else
			{
				arguments.Add(new object[] { match.Groups[1].Value });
			}
		}

		return arguments;
	}
}
