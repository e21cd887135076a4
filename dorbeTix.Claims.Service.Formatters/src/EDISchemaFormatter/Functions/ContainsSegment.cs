/*
 * Condition executor that returns, as a boxed bool, whether the document holds a segment with a
 * given id and, when a second argument is present, with the listed sub-element values. The first
 * argument is the segment id; the second is one comma-separated string that is split into values.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions;

/// <summary>
/// Checks if the document contains any segment matching the given name and subelement values (if any provided)
/// </summary>
internal sealed class ContainsSegment : IFunctionExecutor
{
    private readonly Function _function;

    public ContainsSegment(Function function)
    {
        _function = function;
    }

    public object Execute(IEDIDocument document, IEDISegment segment)
    {
        ArgumentNullException.ThrowIfNull(document, nameof(document));
        ArgumentNullException.ThrowIfNull(segment, nameof(segment));

        // Each argument is itself a sequence, and only its first item is used, converted with
        // Convert.ToString.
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
            return ExecuteContainsSegment(document, Convert.ToString(funcArg0)!);
        }

        var funcArg1 = arguments.ElementAt(1).FirstOrDefault()!;

        // For example, arguments "REF" and "EA,123" pass id REF and the values "EA" and "123" to
        // the lookup; the current segment is only checked for null.
        return ExecuteContainsSegment(document, Convert.ToString(funcArg0)!, Convert.ToString(funcArg1)!.Split(','));
    }

    private static bool ExecuteContainsSegment(IEDIDocument document, string segmentId)
    {
        if (document is null)
        {
            return false;
        }

        var segment = document.FindSegmentBySubElementValues(segmentId, StringComparison.OrdinalIgnoreCase);
        return segment is not null;
    }

    private static bool ExecuteContainsSegment(IEDIDocument document, string segmentId, params string[] subElementValues)
    {
        if (document is null)
        {
            return false;
        }

        var segment = document.FindSegmentBySubElementValues(segmentId, StringComparison.OrdinalIgnoreCase, subElementValues);
        return segment is not null;
    }
}
