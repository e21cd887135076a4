/*
 * Rewrites one sub-element of the current segment by inserting its current value into a composite
 * format string. The three arguments are the element index, the sub-element index and the format,
 * and only the first item of each is read. It returns true once the value is written. It returns
 * false when there are fewer than three arguments, an index is negative or out of range, the
 * format is empty or the target is null.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;
using dorbeTix.Relay.Formatters.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Functions;

public sealed class FormatSubElement : IFunctionExecutor
{
    #region Public Constructors

    public FormatSubElement(Function function)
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
        object? nodeIdxObj = arguments.ElementAt(1).FirstOrDefault();
        object? formatObj = arguments.ElementAt(2).FirstOrDefault();

        // Convert.ToInt32 parses text such as "2". Non-numeric text throws a FormatException,
        // which Formatter logs and turns into a null result.
        return ExecuteFormatNode(segment, Convert.ToInt32(elementIdxObj), Convert.ToInt32(nodeIdxObj), Convert.ToString(formatObj)!);
    }

    #endregion Public Methods

    #region Private Methods

    private static bool ExecuteFormatNode(IEDISegment segment, int elementIdx, int nodeIdx, string format)
    {
        // Both indices are zero-based; the checks below reject any index equal to or above the
        // list's count.
        if (segment == null || elementIdx < 0 || nodeIdx < 0 || string.IsNullOrEmpty(format))
        {
            return false;
        }

        IList<IEDIElement>? elements = segment.GetElements();
        if (elements == null || elements.Count <= 0 || elements.Count <= elementIdx)
        {
            return false;
        }

        IEDIElement? element = elements[elementIdx];
        if (element == null)
        {
            return false;
        }

        IList<IEDISubElement>? subElements = element.GetSubElements();
        if (subElements == null || subElements.Count <= 0 || subElements.Count <= nodeIdx)
        {
            return false;
        }

        IEDISubElement? subElement = subElements[nodeIdx];
        if (subElement == null)
        {
            return false;
        }

        // The current value is the only format argument. For example, the format "ABC{0}" over
        // "123" writes "ABC123". A placeholder such as {1} makes string.Format throw.
        subElement.SetValue(string.Format(format, subElement.GetValue()));
        return true;
    }

    #endregion Private Methods

    #region Private Fields

    private readonly Function _function;

    #endregion Private Fields
}
