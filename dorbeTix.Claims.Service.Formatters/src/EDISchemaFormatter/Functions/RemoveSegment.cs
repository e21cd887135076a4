/*
 * Executor that removes the current segment from the document; it reads no arguments from its
 * Function and returns the boxed result of the document's RemoveSegment.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions;

public sealed class RemoveSegment : IFunctionExecutor
{
    private readonly Function _function;

    public RemoveSegment(Function function)
    {
        _function = function;
    }

    public object Execute(IEDIDocument document, IEDISegment segment)
    {
        ArgumentNullException.ThrowIfNull(document, nameof(document));
        ArgumentNullException.ThrowIfNull(segment, nameof(segment));

        return document.RemoveSegment(segment);
    }
}
