/*
 * Applies an XML-described schema of edits to a parsed EDI document. Format walks the schema's
 * segment templates in order and, for every document segment whose id matches a template, runs
 * that template's functions. Each function is resolved by name to an IFunctionExecutor class found
 * by reflection, and that class is built with the Function as its constructor argument. A function
 * runs only when each of its condition functions returns a value matching its expected result.
 * After all edits the SE count is recomputed, and the document is handed to the EDI serializer and
 * returned.
 */
using System.Reflection;
using LANLADOR.Formatting.Abstractions.Generic;
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Schema;
using dorbeTix.Claims.Service.Formatters.Model;
using Microsoft.Extensions.Logging;


namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter;

public class Formatter : IValueFormatter<IEDIDocument>
{
    #region Fields

    private readonly ILogger? _logger;
    private readonly EDISchema _schema;
    /// <summary>
    /// Holds a filter over the types of this assembly that keeps classes in the Functions namespace
    /// implementing IFunctionExecutor; the Where clause is lazy, so it runs again on every lookup.
    /// </summary>
    private readonly IEnumerable<Type> _functionExecutorTypes = FindFunctionExecutors();

    #endregion

    #region Constructor

    public Formatter(EDISchema schema)
    {
        _schema = schema;
    }

    public Formatter(EDISchema schema, ILogger logger)
    {
        _schema = schema;
        _logger = logger;
    }

    #endregion

    #region Publics

    public IEDIDocument Format(IEDIDocument document)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (_schema is null)
        {
            throw new NullReferenceException("The formatter template cannot be null");
        }

        var segments = document.GetSegments();

        // Templates form the outer loop, so every matching segment is handled for one template
        // before the next template starts, and a segment whose id matches several templates gets
        // each template's functions in schema order.
        foreach (var segmentTemplate in _schema.Segments)
        {
            foreach (var segment in segments)
            {
                if (segment is null || !segment.GetId().Equals(segmentTemplate.Id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var function in segmentTemplate.Functions)
                {
                    if (function is null || string.IsNullOrEmpty(function.Name))
                    {
                        continue;
                    }

                    var passIndividualConditions = CheckConditions(document, segment, function);
                    if (!passIndividualConditions)
                    {
                        continue;
                    }

                    // The executor's return value is ignored here; failures are logged and
                    // swallowed inside ExecuteFunction, so one bad function does not stop the
                    // rest.
                    ExecuteFunction(document, segment, function);
                }
            }
        }

        // The count is fixed only after all functions ran, because they may have removed or moved
        // segments.
        document = UpdateSE(document);

        return UpdateDocument(document);
    }

    public async Task<IEDIDocument> FormatAsync(IEDIDocument value, CancellationToken cancellationToken = default)
    {
        // Runs Format synchronously on the calling thread; the token is never consulted.
        return await Task.FromResult(Format(value));
    }

    #endregion

    #region Privates

    private static IEnumerable<Type> FindFunctionExecutors()
    {
        var functionExecutorsNamespace = "dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions";

        return Assembly.GetExecutingAssembly().GetTypes().Where(x => !string.IsNullOrEmpty(x.Namespace)
            && x.Namespace.Equals(functionExecutorsNamespace, StringComparison.OrdinalIgnoreCase)
            && x.IsClass
            && typeof(IFunctionExecutor).IsAssignableFrom(x));
    }

    private static EDIDocument UpdateDocument(IEDIDocument document)
    {
        // A document that is not already an EDIDocument is wrapped in a new one, so the serializer
        // and the return type get the concrete class.
        var doc = document is EDIDocument r ? r : new EDIDocument(document);
        EDISerializer.Default.Serialize(doc);
        return doc;
    }

    private static IEDIDocument UpdateSE(IEDIDocument document)
    {
        var ST = document.FindSegmentBySubElementValues("ST", StringComparison.OrdinalIgnoreCase);
        if (ST is null)
        {
            return document;
        }

        var SE = document.FindSegmentBySubElementValues("SE", StringComparison.OrdinalIgnoreCase);
        if (SE is null)
        {
            return document;
        }

        var startIndex = document.GetSegments().IndexOf(ST);
        // The count includes both ST and SE: with ST at index 3 and SE at index 14 the value is 14
        // - 3 + 1 = 12. If either segment is missing, or SE has no first element or sub-element,
        // the document is returned unchanged.
        var count = (document.GetSegments().IndexOf(SE) - startIndex) + 1;

        var seElements = SE.GetElements();
        if (seElements == null)
        {
            return document;
        }

        var seElement = seElements.FirstOrDefault();
        if (seElement == null)
        {
            return document;
        }

        var seSubElements = seElement.GetSubElements();
        if (seSubElements == null)
        {
            return document;
        }

        var seSubElement = seSubElements.FirstOrDefault();
        seSubElement?.SetValue(count.ToString());

        return document;
    }

    /// <summary>
    /// Runs the condition functions one by one against the same document and segment and stops at
    /// the first mismatch; a function with no conditions always passes. A condition matches when
    /// its result and its expected Result are both null, or when the result's ToString equals
    /// Result ignoring case, e.g. a ContainsSegment returning true gives "True", which matches
    /// "true". Since an executor that fails or cannot be found yields null, a condition with no
    /// Result passes in that case.
    /// </summary>
    private bool CheckConditions(IEDIDocument document, IEDISegment segment, Function function)
    {
        if (function.Conditions == null || function.Conditions.Length == 0)
        {
            return true;
        }

        foreach (var conditionFunction in function.Conditions)
        {
            var funcResult = ExecuteFunction(document, segment, conditionFunction);
            // The reason we do not include function result into comparison result is we get functions results as objects, and we do not know what is the type of the object.
            // So that we always compare result in string formats
            if ((funcResult is not null && conditionFunction.Result is null)
                || (funcResult is null && conditionFunction.Result is not null))
            {
                return false;
            }

            if (funcResult is not null && !funcResult.ToString()!.Equals(conditionFunction.Result, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Any exception from lookup, construction or execution is logged by message only and turned
    /// into a null result.
    /// </summary>
    private object? ExecuteFunction(IEDIDocument document, IEDISegment segment, Function function)
    {
        try
        {
            var instance = GetFunctionExecutor(function);
            return instance.Execute(document, segment);
        }
        catch (Exception error)
        {
            _logger?.LogError("{exception}", error.Message);
        }

        return null;
    }

    private Type FindFunctionExecutor(Function function)
    {
        // Compares the simple class name, not the full name, with function.Name ignoring case;
        // yields null when nothing matches.
        return _functionExecutorTypes.FirstOrDefault(x => x.Name.Equals(function.Name, StringComparison.OrdinalIgnoreCase))!;
    }

    private IFunctionExecutor GetFunctionExecutor(Function function)
    {
        // Activator passes the Function to the executor's constructor, so each executor needs a
        // public constructor taking a single Function.
        return (IFunctionExecutor)(Activator.CreateInstance(FindFunctionExecutor(function) ?? throw new Exception("Could not find function executor class"), function)
            ?? throw new Exception("Could not initialize function executor"));
    }

    #endregion
}
