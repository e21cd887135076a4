/*
 * Removes the matched segment itself from the document, and no arguments are read. The SE count
 * that Formatter recomputes afterwards no longer includes this segment.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Relay.Formatters.Model;
using System;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter.Functions;

public sealed class RemoveSegment : IFunctionExecutor
{
    #region Public Constructors

    public RemoveSegment(Function function)
    {
        _function = function;
    }

    #endregion Public Constructors

    #region Public Methods

    public object Execute(IEDIDocument document, IEDISegment segment)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(segment);

        // This returns the document's own removal result, boxed as the function's result.
        return document.RemoveSegment(segment);
    }

    #endregion Public Methods

    #region Private Fields

    private readonly Function _function;

    #endregion Private Fields
}
