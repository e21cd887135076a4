/*
 * Removes one sub-element from the current segment, located by a zero-based element index and
 * sub-element index taken from the first two arguments. It returns the element's removal result,
 * or false when arguments are missing or an index is out of range.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Relay.Formatters.Model;
using System;
using System.Linq;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Functions;

internal class RemoveSubElement : IFunctionExecutor
{
    #region Public Constructors

    public RemoveSubElement(Function function)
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

        if (arguments.Count() < 2)
        {
            return false;
        }

        object? elementIdxObj = arguments.ElementAt(0).FirstOrDefault();
        object? nodeIdxObj = arguments.ElementAt(1).FirstOrDefault();

        // Example: the arguments "0" and "1" remove the second sub-element of the first element.
        // Non-numeric text throws in Convert.ToInt32.
        return ExecuteRemoveSubElement(segment, Convert.ToInt32(elementIdxObj), Convert.ToInt32(nodeIdxObj));
    }

    #endregion Public Methods

    #region Private Methods

    private static bool ExecuteRemoveSubElement(IEDISegment segment, int elementIdx, int subElementIdx)
    {
        if (segment == null || elementIdx < 0 || subElementIdx < 0)
        {
            return false;
        }

        var elements = segment.GetElements();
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
        // The sub-element is removed from its parent element, not from the segment.
        return element.RemoveSubElement(subElement);
    }

    #endregion Private Methods

    #region Private Fields

    private readonly Function _function;

    #endregion Private Fields
}
