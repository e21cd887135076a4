/*
 * Declares one asynchronous eligibility lookup that turns one IDocument into another, with
 * optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using LANLADOR.Serialization.Abstractions;

namespace ZALDEREN.ClaimLifecycle.Abstractions.Eligibility;

public interface IEligibilityService
{
    Task<IDocument> LookupAsync(IDocument document, CancellationToken cancellationToken = default);
}
