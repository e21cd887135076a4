/*
 * Works as a condition that reports whether the document contains a segment with the id given in
 * the first argument. When a second argument is present, that segment must also hold the given
 * sub-element values, written as one comma-separated string. The current segment is only
 * null-checked. The result is a boxed boolean, or false when there are no arguments.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Relay.Formatters.Model;
using System;
using System.Linq;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Functions;

internal sealed class ContainsSegment : IFunctionExecutor
{
    #region Public Constructors

    public ContainsSegment(Function function)
    {
        _function = function;
    }

    #endregion Public Constructors

    #region Public Methods

    public object Execute(IEDIDocument document, IEDISegment segment)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(segment);

        // Each argument is itself a sequence; only its first item is used.
        var arguments = _function.GetArguments();
        if (arguments == null || !arguments.Any())
        {
            return false;
        }

        int argumentsCount = arguments.Count();
        if (argumentsCount < 1)
        {
            return false;
        }

        object? segmentIdObj = arguments.ElementAt(0).FirstOrDefault();
        if (argumentsCount == 1)
        {
            // With one argument, only the segment id is used for the search.
            return ExecuteContainsSegment(document, Convert.ToString(segmentIdObj)!);
        }

        object? subElementsObj = arguments.ElementAt(1).FirstOrDefault();
        // Example: the arguments "REF" and "ZZ,123" search for a REF segment with the values "ZZ"
        // and "123". Split does not trim, so "ZZ, 123" would look for " 123".
        return ExecuteContainsSegment(document, Convert.ToString(segmentIdObj)!, Convert.ToString(subElementsObj)!.Split(','));
    }

    #endregion Public Methods

    #region Private Methods

    private static bool ExecuteContainsSegment(IEDIDocument document, string segmentId)
    {
        if (document == null)
        {
            return false;
        }

        return document.FindSegmentBySubElementValues(segmentId, StringComparison.OrdinalIgnoreCase) != null;
    }

    private static bool ExecuteContainsSegment(IEDIDocument document, string segmentId, params string[] subElementValues)
    {
        if (document == null)
        {
            return false;
        }

        return document.FindSegmentBySubElementValues(segmentId, StringComparison.OrdinalIgnoreCase, subElementValues) != null;
    }

    #endregion Private Methods

    #region Private Fields

    private readonly Function _function;

    #endregion Private Fields
}
