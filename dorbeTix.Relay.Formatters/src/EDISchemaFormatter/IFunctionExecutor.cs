/*
 * Declares a function run against an EDI document, a segment, both or neither, since both default
 * to null.
 */
using LANLADOR.Serialization.EDI.Abstractions;

namespace dorbeTix.Relay.Formatters.EDISchemaFormatter
{
    public interface IFunctionExecutor
    {
        object Execute(IEDIDocument? document = null, IEDISegment? segment = null);
    }
}
