using LANLADOR.Serialization.EDI.Abstractions;

namespace dorbeTix.Claims.Service.Formatters.EDISchemaFormatter.Functions.Interfaces;

/// <summary>
/// A schema function run on a document segment that a rule matched; conditions compare its result.
/// </summary>
public interface IFunctionExecutor
{
    object Execute(IEDIDocument document, IEDISegment segment);
}
