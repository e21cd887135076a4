/*
 * Applies a schema of per-segment rules to an EDI document and returns the edited document. For
 * each schema segment, every document segment whose id matches it (ignoring case) gets that
 * segment's functions run in schema order, each only when all of its conditions hold. Functions
 * and conditions are resolved by name to executor classes found by reflection in the Functions
 * namespace. A fresh executor is built for every call, with the Function passed to its
 * constructor. After all rules have run, the SE segment's first value is recomputed as the
 * inclusive segment count from ST to SE, and the document is then passed through EDISerializer.
 */
using LANLADOR.Formatting.Abstractions.Generic;
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;
using dorbeTix.Relay.Formatters.Model;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Schema = dorbeTix.Relay.Formatters.EDISchemaFormatter.Schema;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter;

public class Formatter : IValueFormatter<IEDIDocument>
{
    #region Public Constructors

    /// <summary>
    /// Without a logger, exceptions thrown by executors are still caught in ExecuteFunction but are
    /// not reported anywhere.
    /// </summary>
    public Formatter(Schema.EDISchema schema)
    {
        _schema = schema;
    }

    public Formatter(Schema.EDISchema schema, ILogger logger)
    {
        _schema = schema;
        _logger = logger;
    }

    #endregion Public Constructors

    #region Public Methods

    /// <summary>
    /// The schema segments form the outer loop and the document segments the inner one, so the
    /// schema order decides which rule touches a segment first. A function with a null or empty
    /// Name is skipped. A function whose conditions fail is skipped without stopping the functions
    /// after it.
    /// </summary>
    public IEDIDocument Format(IEDIDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The schema is only checked here, not in the constructors, so a null schema surfaces on
        // the first Format call.
        if (_schema == null)
        {
            throw new NullReferenceException("The formatter template cannot be null");
        }

        IList<IEDISegment> documentSegments = document.GetSegments();
        foreach (Schema.Segment segment in _schema.Segments)
        {
            foreach (IEDISegment documentSegment in documentSegments)
            {
                if (documentSegment != null && documentSegment.GetId().Equals(segment.Id, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (Function function in segment.Functions)
                    {
                        if (function != null && !string.IsNullOrEmpty(function.Name) && CheckConditions(document, documentSegment, function))
                        {
                            ExecuteFunction(document, documentSegment, function);
                        }
                    }
                }
            }
        }

        // This runs after every rule, so the count reflects segments that rules removed. It must
        // come before UpdateDocument so the serialized form carries the new count.
        document = UpdateSE(document);
        return UpdateDocument(document);
    }

    /// <summary>
    /// This does the same synchronous work as Format, and the cancellation token is never checked.
    /// </summary>
    public async Task<IEDIDocument> FormatAsync(IEDIDocument value, CancellationToken cancellationToken = default)
    {
        return await Task.FromResult(Format(value));
    }

    #endregion Public Methods

    #region Private Methods

    /// <summary>
    /// Any class in this exact namespace (compared ignoring case) that implements IFunctionExecutor
    /// is picked up, public or internal.
    /// </summary>
    private static IEnumerable<Type> FindFunctionExecutors()
    {
        string ns = "dorbeTix.Relay.Formatters.EDISchemaFormatter.Functions";
        return Assembly.GetExecutingAssembly().GetTypes().Where(x => !string.IsNullOrEmpty(x.Namespace) && x.Namespace.Equals(ns, StringComparison.OrdinalIgnoreCase) && x.IsClass && typeof(IFunctionExecutor).IsAssignableFrom(x));
    }

    private static EDIDocument UpdateDocument(IEDIDocument document)
    {
        // A document that is already an EDIDocument is reused. Any other implementation is wrapped
        // in a new EDIDocument.
        EDIDocument update = document as EDIDocument ?? new EDIDocument(document);
        // The return value of Serialize is not used; the method returns the document object
        // itself.
        EDISerializer.Default.Serialize(update);
        return update;
    }

    // updates SE number of segments
    private static IEDIDocument UpdateSE(IEDIDocument document)
    {
        IEDISegment? start = document.FindSegmentBySubElementValues("ST", StringComparison.OrdinalIgnoreCase);
        if (start == null)
        {
            return document;
        }

        IEDISegment? end = document.FindSegmentBySubElementValues("SE", StringComparison.OrdinalIgnoreCase);
        if (end == null)
        {
            return document;
        }

        int sIdx = document.GetSegments().IndexOf(start);
        // Example: ST at index 2 and SE at index 9 gives 9 - 2 + 1 = 8, counting both ST and SE.
        int segmentCount = document.GetSegments().IndexOf(end) - sIdx + 1;

        IList<IEDIElement>? elements = end.GetElements();
        if (elements == null)
        {
            return document;
        }

        IEDIElement? element = elements.FirstOrDefault();
        if (element == null)
        {
            return document;
        }

        IList<IEDISubElement>? subElements = element.GetSubElements();
        if (subElements == null)
        {
            return document;
        }

        // The count goes into the first sub-element of SE's first element. An empty sub-element
        // list leaves SE unchanged.
        subElements.FirstOrDefault()?.SetValue(segmentCount.ToString());
        return document;
    }

    /// <summary>
    /// Every condition must match for the function to run. A result is compared as its ToString()
    /// text against condition.Result, ignoring case. For example, a boolean true gives "True",
    /// which matches a Result of "true". A null result matches only a null Result.
    /// </summary>
    private bool CheckConditions(IEDIDocument document, IEDISegment segment, Function function)
    {
        if (function.Conditions == null || function.Conditions.Length == 0)
        {
            return true;
        }

        foreach (Function condition in function.Conditions)
        {
            // A condition whose executor throws, or cannot be found, yields null here, so it
            // passes only when its Result is null.
            object? result = ExecuteFunction(document, segment, condition);
            if (result != null && condition.Result == null)
            {
                return false;
            }

            if (result == null && condition.Result != null)
            {
                return false;
            }

            if (result != null && !result.ToString()!.Equals(condition.Result, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Any exception, from looking up the class, building it or executing it, is logged by message
    /// only and turned into a null result instead of stopping Format.
    /// </summary>
    private object? ExecuteFunction(IEDIDocument document, IEDISegment segment, Function function)
    {
        try
        {
            return GetFunctionExecutor(function).Execute(document, segment);
        }
        catch (Exception exception)
        {
            _logger?.LogError("{exception}", exception.Message);
        }

        return null;
    }

    private Type? FindFunctionExecutor(Function function)
    {
        // The match is on the simple class name, ignoring case. The first matching type wins.
        return _functionExecutorTypes.FirstOrDefault(x => x.Name.Equals(function.Name, StringComparison.OrdinalIgnoreCase));
    }

    private IFunctionExecutor GetFunctionExecutor(Function function)
    {
        // Activator passes the Function as the only constructor argument, so each executor needs a
        // public constructor taking a Function.
        return (IFunctionExecutor?)Activator.CreateInstance(FindFunctionExecutor(function) ?? throw new Exception("Could not find function executor class"), function) ?? throw new Exception("Could not initialize function executor");
    }

    #endregion Private Methods

    #region Private Fields

    /// <summary>
    /// This reflection scan runs once per Formatter instance, when it is constructed.
    /// </summary>
    private readonly IEnumerable<Type> _functionExecutorTypes = FindFunctionExecutors();
    private readonly ILogger? _logger;
    private readonly Schema.EDISchema _schema;

    #endregion Private Fields
}
