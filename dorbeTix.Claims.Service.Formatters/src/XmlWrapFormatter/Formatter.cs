/*
 * Wraps an incoming document's text in an XML template and then edits the result with a configured
 * list of post-processing steps. Construction reads the schema file named by the configuration
 * into an XmlDocumentWrapperSchema. Format and FormatAsync both put the document into its
 * DataFormat template, parse it, and run each Postprocess step in order. A step names an executor
 * class, which is found by reflection among the IXmlFunctionExecutor classes in the Functions
 * namespace and created fresh with the step's Function. A step runs only when its conditions
 * match. All steps change one shared XDocument, so each sees the edits made before it, and the
 * final tree is converted to the returned document.
 */
using LANLADOR.Formatting.Abstractions.Generic;
using LANLADOR.Serialization.Abstractions;
using LANLADOR.Serialization.XML.Microsoft;
using dorbeTix.Claims.Service.Formatters.Model;
using dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Schema;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Xml.Linq;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter
{
    public sealed class Formatter : IValueFormatter<IDocument>
    {
        /// <summary>
        /// This stays null when the single-argument constructor is used. ExecuteFunction logs
        /// through a null-conditional call, so in that case its errors are not logged.
        /// </summary>
        private readonly ILogger _logger;
        private readonly XmlDocumentWrapperSchema _schema;
        private readonly Configuration _configuration;
        /// <summary>
        /// Assembly.GetTypes runs once for each Formatter instance. The Where filter is deferred,
        /// though, so it is evaluated again on every lookup in FindFunctionExecutor.
        /// </summary>
        private readonly IEnumerable<Type> _functionExecutorTypes = FindFunctionExecutors();

        public Formatter(Configuration configuration)
        {
            _configuration = configuration;
            // The schema is read once here and shared by every later Format call. Format rejects
            // it if the deserializer produced null or no DataFormat.
            string dataFormatFilePath = LANLADOR.Path.Utils.FormatPath(_configuration.SchemaFile);
            _schema = LANLADOR.FileSerialization.XML.Microsoft.SystemXMLSerializer.Default.DeserializeFromFile<XmlDocumentWrapperSchema>(dataFormatFilePath);
        }
        public Formatter(Configuration configuration, ILogger logger)
        {
            _configuration = configuration;
            _logger = logger;
            string dataFormatFilePath = LANLADOR.Path.Utils.FormatPath(_configuration.SchemaFile);
            _schema = LANLADOR.FileSerialization.XML.Microsoft.SystemXMLSerializer.Default.DeserializeFromFile<XmlDocumentWrapperSchema>(dataFormatFilePath);
        }

        public IDocument Format(IDocument document)
        {
            ArgumentNullException.ThrowIfNull(document);
            if (_schema == null)
            {
                throw new NullReferenceException("The formatter template cannot be null");
            }
            if (string.IsNullOrEmpty(_schema.DataFormat))
            {
                throw new NullReferenceException("The data format cannot be null");
            }

            // DataFormat is a composite format string whose {0} receives the document text, so any
            // literal braces in it must be doubled. For example, "<Wrap>{0}</Wrap>" with
            // "<Claim/>" parses "<Wrap><Claim/></Wrap>". Text that is not well-formed XML makes
            // XDocument.Parse throw.
            XDocument data = XDocument.Parse(string.Format(_schema.DataFormat, document.AsString()));
            return ApplyPostprocess(data);
        }

        public async Task<IDocument> FormatAsync(IDocument document, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(document);
            if (_schema == null)
            {
                throw new NullReferenceException("The formatter template cannot be null");
            }
            if (string.IsNullOrEmpty(_schema.DataFormat))
            {
                throw new NullReferenceException("The data format cannot be null");
            }

            XDocument data = XDocument.Parse(string.Format(_schema.DataFormat, document.AsString()));
            // Only the final serialization is awaited and receives the cancellation token; parsing
            // and the post-processing steps run synchronously.
            return await ApplyPostprocessAsync(data, cancellationToken);
        }

        /// <summary>
        /// Every condition must match. A step with no conditions always passes.
        /// </summary>
        private bool CheckConditions(XDocument document, Function function)
        {
            if (function.Conditions is null || function.Conditions.Length == 0)
            {
                return true;
            }
            foreach (Function condition in function.Conditions)
            {
                // Conditions run their executor for real, so a condition that edits the document
                // keeps that edit even when the check fails.
                object? result = ExecuteFunction(document, condition);
                // The shown executors return bool, whose ToString is "True" or "False", so a
                // Result of "true" matches because the comparison ignores case. An unknown or
                // failing condition yields null, and that passes only when Result is absent.
                if (result is not null && condition.Result is null)
                {
                    return false;
                }
                else if (result is null && condition.Result is not null)
                {
                    return false;
                }
                else if (result is not null && !result.ToString()!.Equals(condition.Result, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks classes in the exact Functions namespace, compared without case, that implement
        /// IXmlFunctionExecutor. Step names are matched against these classes' simple names.
        /// </summary>
        private static IEnumerable<Type> FindFunctionExecutors()
        {
            const string ns = "dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Functions";
            return Assembly.GetExecutingAssembly().GetTypes()
                .Where(x => !string.IsNullOrEmpty(x.Namespace) && x.Namespace.Equals(ns, StringComparison.OrdinalIgnoreCase) &&
                    x.IsClass && typeof(IXmlFunctionExecutor).IsAssignableFrom(x));
        }
        /// <summary>
        /// Null steps and steps without a Name are skipped. A step that fails is logged and
        /// skipped, so the remaining steps still run.
        /// </summary>
        private XmlDocument ApplyPostprocess(XDocument document)
        {
            if (_schema.Postprocess is null || _schema.Postprocess.Length == 0)
            {
                return XDocumentToXmlDocumentSerializer.Default.Serialize(document);
            }

            foreach (Function function in _schema.Postprocess!)
            {
                if (function is not null && !string.IsNullOrEmpty(function.Name) && CheckConditions(document, function))
                {
                    ExecuteFunction(document, function);
                }
            }
            return XDocumentToXmlDocumentSerializer.Default.Serialize(document);
        }

        private async Task<XmlDocument> ApplyPostprocessAsync(XDocument document, CancellationToken cancellationToken = default)
        {
            if (_schema.Postprocess is null || _schema.Postprocess.Length == 0)
            {
                return await XDocumentToXmlDocumentSerializer.Default.SerializeAsync(document, cancellationToken);
            }

            foreach (Function function in _schema.Postprocess!)
            {
                if (function is not null && !string.IsNullOrEmpty(function.Name) && CheckConditions(document, function))
                {
                    ExecuteFunction(document, function);
                }
            }
            return await XDocumentToXmlDocumentSerializer.Default.SerializeAsync(document, cancellationToken);
        }

        /// <summary>
        /// Every exception is caught here, including an unknown name or a failed construction. That
        /// turns a broken step into a null result instead of ending the format.
        /// </summary>
        private object? ExecuteFunction(XDocument document, Function function)
        {
            try
            {
                IXmlFunctionExecutor executor = GetFunctionExecutor(function);
                return executor.Execute(document);
            }
            catch (Exception ex)
            {
                _logger?.LogError("{exception}", ex.Message);
                return null;
            }
        }

        private Type? FindFunctionExecutor(Function function)
        {
            // The match ignores case, so a step named "setelementvalue" resolves to
            // SetElementValue. If two class names differ only in case, the first one enumerated
            // wins.
            return _functionExecutorTypes.FirstOrDefault(x => x.Name.Equals(function.Name, StringComparison.OrdinalIgnoreCase));
        }

        private IXmlFunctionExecutor GetFunctionExecutor(Function function)
        {
            var executorType = FindFunctionExecutor(function) ?? throw new Exception("Could not find function executor class");
            // The executor class needs a public constructor that takes a Function. A new instance
            // is created for every call, so executors keep no state between steps.
            return (Activator.CreateInstance(executorType, function) as IXmlFunctionExecutor) ?? throw new Exception("Could not initialize function executor");
        }
    }
}
