/*
 * Executor that replaces the value of one sub-element in the current segment with a literal from
 * the third argument. The sub-element is picked by a zero-based element index and a zero-based
 * sub-element index. A missing argument, a negative or out-of-range index, a null element or an
 * empty new value makes it return false without changing anything.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions;

/// <summary>
/// Overrides subelement at given location
/// </summary>
public sealed class OverrideSubElement : IFunctionExecutor
{
    private readonly Function _function;

    public OverrideSubElement(Function function)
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
        if (argumentsCount < 3)
        {
            return false;
        }

        var funcArg0 = arguments.ElementAt(0).FirstOrDefault()!;
        var funcArg1 = arguments.ElementAt(1).FirstOrDefault()!;
        var funcArg2 = arguments.ElementAt(2).FirstOrDefault()!;

        // Convert.ToInt32 throws on text that is not a whole number, which Formatter logs and
        // treats as a null result. For example, arguments 2, 0 and "X" set the first sub-element
        // of the third element to "X".
        return ExecuteOverrideNode(segment, Convert.ToInt32(funcArg0), Convert.ToInt32(funcArg1), Convert.ToString(funcArg2)!);
    }

    private static bool ExecuteOverrideNode(IEDISegment segment, int elementIdx, int subElementIdx, string newValue)
    {
        if (segment is null)
        {
            return false;
        }

        // An empty replacement is refused, so this function cannot blank a sub-element.
        if (elementIdx < 0 || subElementIdx < 0 || string.IsNullOrEmpty(newValue))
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
        if (subElement is null)
        {
            return false;
        }

        subElement.SetValue(newValue);
        return true;
    }
}
