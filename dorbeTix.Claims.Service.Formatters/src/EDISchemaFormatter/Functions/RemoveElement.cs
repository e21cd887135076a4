/*
 * Executor that removes one element from the current segment at the zero-based index given by the
 * first argument, and returns whatever the segment's RemoveElement reports. A negative or
 * out-of-range index returns false before anything is touched.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions;

/// <summary>
/// Removes element at the given location 
/// </summary>
internal class RemoveElement : IFunctionExecutor
{
    private readonly Function _function;

    public RemoveElement(Function function)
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

        return ExecuteRemoveElement(segment, Convert.ToInt32(funcArg0));
    }

    private static bool ExecuteRemoveElement(IEDISegment segment, int elementIdx)
    {
        if (segment is null)
        {
            return false;
        }

        if (elementIdx < 0)
        {
            return false;
        }

        var elements = segment.GetElements();
        // The check elements.Count <= elementIdx also covers an empty list, so with three elements
        // only indexes 0 to 2 pass.
        if (elements == null || elements.Count <= 0 || elements.Count <= elementIdx)
        {
            return false;
        }

        // The element is found by position and then removed by reference, e.g. index 1 picks the
        // second entry of the list returned by GetElements.
        var element = elements[elementIdx];
        if (element is null)
        {
            return false;
        }

        return segment.RemoveElement(element);
    }
}
