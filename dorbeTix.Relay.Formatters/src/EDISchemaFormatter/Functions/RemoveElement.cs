/*
 * Removes the element at the zero-based index given as the first argument from the current
 * segment. It returns the segment's own removal result, or false on missing arguments or an
 * out-of-range index. Later functions in the same schema segment see the element list after this
 * removal.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Relay.Formatters.Model;
using System;
using System.Linq;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Functions;

internal class RemoveElement : IFunctionExecutor
{
    #region Public Constructors

    public RemoveElement(Function function)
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

        if (arguments.Count() < 1)
        {
            return false;
        }

        object? elementIdxObj = arguments.ElementAt(0).FirstOrDefault();
        // A non-numeric index throws in Convert.ToInt32, and Formatter catches and logs that
        // exception.
        return ExecuteRemoveElement(segment, Convert.ToInt32(elementIdxObj));
    }

    #endregion Public Methods

    #region Private Methods

    private static bool ExecuteRemoveElement(IEDISegment segment, int elementIdx)
    {
        if (segment == null || elementIdx < 0)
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

        return segment.RemoveElement(element);
    }

    #endregion Private Methods

    #region Private Fields

    private readonly Function _function;

    #endregion Private Fields
}
