/*
 * Condition executor that returns true only when each value in a comma-separated list appears as
 * some sub-element value anywhere in the current segment, compared ignoring case. Only the first
 * argument is read.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions;

/// <summary>
/// Checks whether the segment contains all the provided subElements
/// </summary>
public sealed class ContainsSubElement : IFunctionExecutor
{
    private readonly Function _function;

    public ContainsSubElement(Function function)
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
        return ExecuteContainsSubElement(segment, Convert.ToString(funcArg0)!.Split(','));
    }

    private static bool ExecuteContainsSubElement(IEDISegment segment, params string[] subElementValues)
    {
        if (segment is null)
        {
            return false;
        }

        // Each requested value starts as false and turns true on any match in any element; e.g.
        // "A,B" over a segment whose sub-elements are "a" and "C" leaves B false, so the result is
        // false. Duplicate values in the list make ToDictionary throw, which Formatter logs and
        // turns into a null result.
        var subElementResults = subElementValues.ToDictionary(item => item, item => false);
        var elements = segment.GetElements();

        foreach (var subElementValue in subElementValues)
        {
            foreach (var element in elements)
            {
                var subElements = element.GetSubElements();
                foreach (var subElement in subElements)
                {
                    if (subElement.GetValue().Equals(subElementValue, StringComparison.OrdinalIgnoreCase))
                    {
                        subElementResults[subElementValue] = true;
                    }
                }
            }
        }

        return subElementResults.Values.All(x => x);
    }
}
