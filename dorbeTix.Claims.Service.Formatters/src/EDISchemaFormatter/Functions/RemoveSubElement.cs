/*
 * Executor that removes one sub-element from the current segment, located by a zero-based element
 * index in the first argument and a sub-element index in the second. A negative or out-of-range
 * index returns false before any change; otherwise the element's own RemoveSubElement decides the
 * result.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions;

/// <summary>
/// Removes subelement at the given location 
/// </summary>
internal class RemoveSubElement : IFunctionExecutor
{
    private readonly Function _function;

    public RemoveSubElement(Function function)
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
        if (argumentsCount < 2)
        {
            return false;
        }

        var funcArg0 = arguments.ElementAt(0).FirstOrDefault()!;
        // Convert.ToInt32 accepts numeric text such as "3"; other text throws, and Formatter logs
        // it and treats the result as null.
        var funcArg1 = arguments.ElementAt(1).FirstOrDefault()!;

        return ExecuteRemoveSubElement(segment, Convert.ToInt32(funcArg0), Convert.ToInt32(funcArg1));
    }

    private static bool ExecuteRemoveSubElement(IEDISegment segment, int elementIdx, int subElementIdx)
    {
        if (segment is null)
        {
            return false;
        }

        // Both indexes are zero-based: arguments 3 and 1 target the second sub-element of the
        // fourth element.
        if (elementIdx < 0 || subElementIdx < 0)
        {
            return false;
        }

        var elements = segment.GetElements();
        if (elements == null || elements.Count <= 0 || elements.Count <= elementIdx)
        {
            return false;
        }

        var element = elements[elementIdx];
        if (element is null)
        {
            return false;
        }

        var subElements = element.GetSubElements();
        if (subElements == null || subElements.Count <= 0 || subElements.Count <= subElementIdx)
        {
            return false;
        }

        var subElement = subElements[subElementIdx];
        return element.RemoveSubElement(subElement);
    }
}
