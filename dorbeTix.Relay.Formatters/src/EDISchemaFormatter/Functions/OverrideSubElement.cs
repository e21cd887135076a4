/*
 * Replaces one sub-element value of the current segment with a fixed string. The three arguments
 * are the element index, the sub-element index and the new value, and only the first item of each
 * is read. It returns true when the value is written and false when arguments are missing or the
 * target cannot be reached.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Relay.Formatters.Model;
using System;
using System.Linq;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Functions;

public sealed class OverrideSubElement : IFunctionExecutor
{
    #region Public Constructors

    public OverrideSubElement(Function function)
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

        if (arguments.Count() < 3)
        {
            return false;
        }

        object? elementIdxObj = arguments.ElementAt(0).FirstOrDefault();
        object? subElementIdxObj = arguments.ElementAt(1).FirstOrDefault();
        object? newValueObj = arguments.ElementAt(2).FirstOrDefault();

        // Example: the arguments "1", "0" and "X" set the first sub-element of the second element
        // to "X".
        return ExecuteOverrideNode(segment, Convert.ToInt32(elementIdxObj), Convert.ToInt32(subElementIdxObj), Convert.ToString(newValueObj)!);
    }

    #endregion Public Methods

    #region Private Methods

    private static bool ExecuteOverrideNode(IEDISegment segment, int elementIdx, int subElementIdx, string newValue)
    {
        // An empty new value is rejected, so this function cannot blank a sub-element.
        if (segment == null || elementIdx < 0 || subElementIdx < 0 || string.IsNullOrEmpty(newValue))
        {
            return false;
        }

        var elements = segment.GetElements();
        // Example: with 3 elements, index 3 fails here because valid indices are 0 to 2.
        if (elements == null || elements.Count <= 0 || elements.Count <= elementIdx)
        {
            return false;
        }

        var element = elements[elementIdx];
        if (element == null)
        {
            return false;
        }

        var subElements = element.GetSubElements();
        if (subElements == null || subElements.Count <= 0 || subElements.Count <= subElementIdx)
        {
            return false;
        }

        var subElement = subElements[subElementIdx];
        if (subElement == null)
        {
            return false;
        }

        subElement.SetValue(newValue);
        return true;
    }

    #endregion Private Methods

    #region Private Fields

    private readonly Function _function;

    #endregion Private Fields
}
