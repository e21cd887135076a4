/*
 * Works as a condition on the current segment: it is true only when every comma-separated value in
 * the first argument equals some sub-element value in that segment, ignoring case. It returns
 * false when there are no arguments. The document is only null-checked.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Relay.Formatters.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Functions;

public sealed class ContainsSubElement : IFunctionExecutor
{
    #region Public Constructors

    public ContainsSubElement(Function function)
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

        object? subElementsObj = arguments.ElementAt(0).FirstOrDefault();
        // Only the first item of the first argument is read. For example, "N1,ST" becomes the two
        // values "N1" and "ST".
        return ExecuteContainsSubElement(segment, Convert.ToString(subElementsObj)!.Split(','));
    }

    #endregion Public Methods

    #region Private Methods

    private static bool ExecuteContainsSubElement(IEDISegment segment, params string[] subElementValues)
    {
        if (segment == null)
        {
            return false;
        }

        // Each requested value starts as not found. A repeated value such as "A,A" makes
        // ToDictionary throw, which Formatter catches, logs and treats as a null result.
        Dictionary<string, bool> keyValues = subElementValues.ToDictionary(item => item, item => false);
        IList<IEDIElement> elements = segment.GetElements();
        // Every sub-element of every element is scanned for each value, so a value may be
        // satisfied anywhere in the segment, and in any element.
        foreach (string subElementValue in subElementValues)
        {
            foreach (var element in elements)
            {
                var subElements = element.GetSubElements();
                foreach (var subElement in subElements)
                {
                    if (subElement.GetValue().Equals(subElementValue, StringComparison.OrdinalIgnoreCase))
                    {
                        keyValues[subElementValue] = true;
                    }
                }
            }
        }

        // Example: the values "N1,ST" against a segment whose sub-elements are "N1" and "X" leave
        // "ST" false, so the result is false.
        return keyValues.Values.All(x => x);
    }

    #endregion Private Methods

    #region Private Fields

    private readonly Function _function;

    #endregion Private Fields
}
