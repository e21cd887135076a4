/*
 * Executor that exchanges the current segment with another segment found by id, optionally
 * narrowed by sub-element values, and returns the document's SwapSegments result. With one
 * argument only the id is used. With two, every item of the second argument becomes a lookup
 * value, whereas ContainsSegment splits a single comma-separated string. It returns false when the
 * id is empty or no target segment is found.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions;

/// <summary>
/// Swaps segments current segment(in which the function is called for) with other segment that has optional matching subelement values
/// </summary>
public sealed class SwapSegment : IFunctionExecutor
{
    private readonly Function _function;

    public SwapSegment(Function function)
    {
        _function = function;
    }

    public object Execute(IEDIDocument document, IEDISegment segment)
    {
        ArgumentNullException.ThrowIfNull(document, nameof(document));
        ArgumentNullException.ThrowIfNull(segment, nameof(segment));

        var arguments = _function.GetArguments();
        if (arguments == null || !arguments.Any())
        {
            return false;
        }

        var argumentsCount = arguments.Count();
        if (argumentsCount < 1)
        {
            return false;
        }

        var funcArg0 = arguments.ElementAt(0).FirstOrDefault()!;
        if (argumentsCount == 1)
        {
            return ExecuteSwapSegment(document, segment, Convert.ToString(funcArg0)!);
        }

        // The whole second argument sequence is kept, each item converted with Convert.ToString,
        // so arguments "HL" and ("20", "1") look up an HL segment with values "20" and "1".
        var funcArg1 = arguments.ElementAt(1);
        return ExecuteSwapSegment(document, segment, Convert.ToString(funcArg0)!, funcArg1.Select(Convert.ToString)!);
    }

    private static bool ExecuteSwapSegment(IEDIDocument document, IEDISegment segment, string segmentId)
    {
        if (document is null || segment is null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(segmentId))
        {
            return false;
        }

        var flaggedSegment = document.FindSegmentBySubElementValues(segmentId, StringComparison.OrdinalIgnoreCase);
        if (flaggedSegment is null)
        {
            return false;
        }

        // If the lookup returns the current segment itself, that segment is passed to SwapSegments
        // as both sides.
        return document.SwapSegments(segment, flaggedSegment);
    }

    private static bool ExecuteSwapSegment(IEDIDocument document, IEDISegment segment, string segmentId, IEnumerable<string?> subElementValues)
    {
        if (document is null || segment is null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(segmentId))
        {
            return false;
        }

        var flaggedSegment = document.FindSegmentBySubElementValues(segmentId, StringComparison.OrdinalIgnoreCase, subElementValues.ToArray()!);
        if (flaggedSegment is null)
        {
            return false;
        }

        return document.SwapSegments(segment, flaggedSegment);
    }
}
