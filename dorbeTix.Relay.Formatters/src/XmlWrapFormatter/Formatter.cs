/*
 * Wraps an incoming document in an XML template and then edits the resulting tree. The constructor
 * loads an XmlDocumentWrapperSchema from the configured file. Format inserts the document text
 * into the schema's DataFormat, parses the result and runs each Postprocess function in order
 * against the same XDocument. It then returns the tree converted to an XmlDocument. Each function
 * is matched by name to a class in the Functions namespace, created with its Function definition,
 * and its failures are logged and swallowed, so one failing step does not stop the steps after it.
 */
using LANLADOR.Formatting.Abstractions.Generic;
using LANLADOR.Path;
using LANLADOR.Serialization.Abstractions;
using LANLADOR.Serialization.XML.Microsoft;
using dorbeTix.Relay.Formatters.Model;
using dorbeTix.Relay.Formatters.XmlWrapFormatter.Schema;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using LANLADOR.Formatting.Abstractions;
using LANLADOR.FileSerialization.XML.Microsoft;

namespace dorbeTix.Relay.Formatters.XmlWrapFormatter;

public sealed class Formatter : IValueFormatter<IDocument>, IFormatter
{
	/// <summary>
	/// GetTypes runs once here, but the Where filter is deferred, so it runs again on every name
	/// lookup.
	/// </summary>
	private readonly IEnumerable<Type> _functionExecutorTypes = FindFunctionExecutors();
	private readonly ILogger _logger;
	private readonly XmlDocumentWrapperSchema _schema;
	private readonly Configuration _configuration;
	public Formatter(Configuration configuration)
	{
		_configuration = configuration;
		var filePath = LANLADOR.Path.Utils.FormatPath(_configuration.SchemaFile);
		_schema = SystemXMLSerializer.Default.DeserializeFromFile<XmlDocumentWrapperSchema>(filePath);
	}
	/// <summary>
	/// Only this constructor sets a logger; with the other one, executor failures are dropped
	/// without any record.
	/// </summary>
	public Formatter(Configuration configuration, ILogger logger)
	{
		_configuration = configuration;
		_logger = logger;
		var filePath = LANLADOR.Path.Utils.FormatPath(_configuration.SchemaFile);
		_schema = SystemXMLSerializer.Default.DeserializeFromFile<XmlDocumentWrapperSchema>(filePath);
	}
	public IDocument Format(IDocument document)
	{
		ArgumentNullException.ThrowIfNull(document, nameof(document));
		if (_schema == null)
		{
			throw new NullReferenceException("The formatter template cannot be null");
		}

		if (string.IsNullOrEmpty(_schema.DataFormat))
		{
			throw new NullReferenceException("The data format cannot be null");
		}

		// DataFormat is a composite format string with {0} as the slot for the document; for
		// example "<Env>{0}</Env>" with "<a/>" gives "<Env><a/></Env>". Any literal braces in the
		// template must be doubled.
		var xDoc = XDocument.Parse(string.Format(_schema.DataFormat, document.AsString()));

		return ApplyPostprocess(xDoc);
	}

	public async Task<IDocument> FormatAsync(IDocument document, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(document, nameof(document));
		if (_schema == null)
		{
			throw new NullReferenceException("The formatter template cannot be null");
		}

		if (string.IsNullOrEmpty(_schema.DataFormat))
		{
			throw new NullReferenceException("The data format cannot be null");
		}

		var xDoc = XDocument.Parse(string.Format(_schema.DataFormat, document.AsString()));
		return await ApplyPostprocessAsync(xDoc, cancellationToken);
	}

	/// <summary>
	/// All conditions must pass (AND). Each condition runs through the same executors as a normal
	/// step, so it can change the document too. A bool result prints as "True", and the comparison
	/// ignores case, so a Result of "true" matches. A failing executor returns null, which passes
	/// only when Result is unset.
	/// </summary>
	private bool CheckConditions(XDocument document, Function function)
	{
		if (function.Conditions == null || function.Conditions.Length == 0)
		{
			return true;
		}

		foreach (var condition in function.Conditions)
		{
			var result = ExecuteFunction(document, condition);

			if (result != null && condition.Result == null)
			{
				return false;
			}

			if (result == null && condition.Result != null)
			{
				return false;
			}

			if (result == null)
			{
				continue;
			}

			#nullable disable warnings
			var resultString = result.ToString();
			#nullable restore

			if (!resultString.Equals(condition.Result, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}

		return true;
	}

	private static IEnumerable<Type> FindFunctionExecutors()
	{
		var ns = "dorbeTix.Relay.Formatters.XmlWrapFormatter.Functions";
		return Assembly.GetExecutingAssembly().GetTypes().Where(x => !string.IsNullOrEmpty(x.Namespace) && x.Namespace.Equals(ns, StringComparison.OrdinalIgnoreCase) && x.IsClass && typeof(IXmlFunctionExecutor).IsAssignableFrom(x));
	}

	/// <summary>
	/// Steps run in schema order on one shared tree, so each step sees the changes made by the
	/// steps before it. Entries that are null, have no name or fail their conditions are skipped.
	/// </summary>
	private XmlDocument ApplyPostprocess(XDocument document)
	{
		if (_schema.Postprocess == null || _schema.Postprocess.Length == 0)
		{
			return XDocumentToXmlDocumentSerializer.Default.Serialize(document);
		}

		foreach (var function in _schema.Postprocess)
		{
			if (function == null || string.IsNullOrEmpty(function.Name) || !CheckConditions(document, function))
			{
				continue;
			}

			ExecuteFunction(document, function);
		}

		return XDocumentToXmlDocumentSerializer.Default.Serialize(document);
	}

	/// <summary>
	/// The steps themselves run synchronously; the token reaches only the final serialization.
	/// </summary>
	private async Task<XmlDocument> ApplyPostprocessAsync(XDocument document, CancellationToken cancellationToken = default)
	{
		if (_schema.Postprocess == null || _schema.Postprocess.Length == 0)
		{
			return await XDocumentToXmlDocumentSerializer.Default.SerializeAsync(document, cancellationToken);
		}

		foreach (var function in _schema.Postprocess)
		{
			if (function == null || string.IsNullOrEmpty(function.Name) || !CheckConditions(document, function))
			{
				continue;
			}

			ExecuteFunction(document, function);
		}

		return await XDocumentToXmlDocumentSerializer.Default.SerializeAsync(document, cancellationToken);
	}

	/// <summary>
	/// Any exception, including an unknown function name, is logged by message only and turned into
	/// a null result.
	/// </summary>
	private object ExecuteFunction(XDocument document, Function function)
	{
		try
		{
			return GetFunctionExecutor(function).Execute(document);
		}
		catch (Exception ex)
		{
			_logger?.LogError("{exception}", ex.Message);
		}

		return null;
	}

	private Type FindFunctionExecutor(Function function)
	{
		// Matches the class name against Function.Name, ignoring case; the first match wins.
		return _functionExecutorTypes.FirstOrDefault(x => x.Name.Equals(function.Name, StringComparison.OrdinalIgnoreCase));
	}

	private IXmlFunctionExecutor GetFunctionExecutor(Function function)
	{
		var type = FindFunctionExecutor(function);
		if (type == null)
		{
			throw new Exception("Could not find function executor class");
		}

		// A new instance is made for each call, and it needs a public constructor that takes a
		// single Function.
		var executor = (IXmlFunctionExecutor)Activator.CreateInstance(type, function);
		if (executor == null)
		{
			throw new Exception("Could not initialize function executor");
		}

		return executor;
	}
}
