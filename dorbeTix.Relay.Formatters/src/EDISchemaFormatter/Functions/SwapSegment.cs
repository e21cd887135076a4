/*
 * Exchanges the current segment's position with another segment found by the id in the first
 * argument. An optional second argument supplies sub-element values that the other segment must
 * also hold. It returns the document's swap result, or false when arguments are missing, the id is
 * empty or no matching segment is found.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Relay.Formatters.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Functions;

public sealed class SwapSegment : IFunctionExecutor
{
    #region Public Constructors

    public SwapSegment(Function function)
    {
        _function = function;
    }

    #endregion Public Constructors

    #region Public Methods

    public object Execute(IEDIDocument document, IEDISegment segment)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(segment);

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

        object? swapWithSegmentIdObj = arguments.ElementAt(0).FirstOrDefault();
        if (argumentsCount == 1)
        {
            return ExecuteSwapSegment(document, segment, Convert.ToString(swapWithSegmentIdObj)!);
        }

        // Here every item of the second argument is used, each converted to a string.
        // ContainsSegment instead splits a single comma-separated item.
        IEnumerable<object?> subElementsObj = arguments.ElementAt(1);
        return ExecuteSwapSegment(document, segment, Convert.ToString(swapWithSegmentIdObj)!, subElementsObj.Select(Convert.ToString)!);
    }

    #endregion Public Methods

    #region Private Methods

    private static bool ExecuteSwapSegment(IEDIDocument document, IEDISegment segment, string segmentId)
    {
        if (document == null || segment == null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(segmentId))
        {
            return false;
        }

        // The search for the other segment uses the id alone.
        var swapSegment = document.FindSegmentBySubElementValues(segmentId, StringComparison.OrdinalIgnoreCase);
        if (swapSegment == null)
        {
            return false;
        }

        return document.SwapSegments(segment, swapSegment);
    }

    private static bool ExecuteSwapSegment(IEDIDocument document, IEDISegment segment, string segmentId, IEnumerable<string> subElementValues)
    {
        if (document == null || segment == null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(segmentId))
        {
            return false;
        }

        // The other segment must have this id and also hold all the given sub-element values.
        var swapSegment = document.FindSegmentBySubElementValues(segmentId, StringComparison.OrdinalIgnoreCase, subElementValues.ToArray());
        if (swapSegment == null)
        {
            return false;
        }

        return document.SwapSegments(segment, swapSegment);
    }

    #endregion Private Methods

    #region Private Fields

    private readonly Function _function;

    #endregion Private Fields
}
