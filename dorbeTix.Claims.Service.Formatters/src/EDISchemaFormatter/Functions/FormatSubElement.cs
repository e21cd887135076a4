using System.Globalization;
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions;

/// <summary>
/// Formats value of given subelement.
/// </summary>
/// <example>
/// If we want to format a numeric value of subelement into 0.00 format.
/// Use &lt;Function name="FormatSubElement"&gt;
/// &lt;Argument&gt;9&lt;/Argument&gt;
/// &lt;Argument&gt;0&lt;/Argument&gt;
/// &lt;Argument&gt;{0:F2}&lt;/Argument&gt;
/// &lt;/Function&gt;
/// </example>
public sealed class FormatSubElement : IFunctionExecutor
{
    private readonly Function _function;

    public FormatSubElement(Function function)
    {
        _function = function;
    }

    /// <summary>
    /// Arguments are the element index, the sub-element index and a composite format string, all
    /// zero-based. With fewer than three arguments nothing changes and false is returned.
    /// </summary>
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

        // A non-numeric index throws in Convert.ToInt32, and the formatter logs that exception.
        return ExecuteFormatNode(segment, Convert.ToInt32(funcArg0), Convert.ToInt32(funcArg1), Convert.ToString(funcArg2)!);
    }

    private static bool ExecuteFormatNode(IEDISegment segment, int elementIdx, int nodeIdx, string format)
    {
        if (segment is null)
        {
            return false;
        }

        if (elementIdx < 0 || nodeIdx < 0 || string.IsNullOrEmpty(format))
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
        if (subElements == null || subElements.Count <= 0 || subElements.Count <= nodeIdx)
        {
            return false;
        }

        var subElement = subElements[nodeIdx];
        if (subElement is null)
        {
            return false;
        }

        // With a format specifier, a value that parses as a number is passed as a decimal, so
        // numeric specifiers such as F2 apply, for example "{0:F2}" on "12.5" gives "12.50"; any
        // other value is printed as it stands, so "REF-{0}" keeps "00123". A bad format string
        // throws FormatException.
        var value = subElement.GetValue();
        object formatArg = format.Contains("{0:") && decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            ? number
            : value;
        subElement.SetValue(string.Format(CultureInfo.InvariantCulture, format, formatArg));
        return true;
    }
}
