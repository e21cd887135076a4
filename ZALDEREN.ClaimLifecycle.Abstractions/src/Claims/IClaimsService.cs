/*
 * Declares asynchronous operations for submitting claim documents and for listing, retrieving and
 * archiving response documents, all passed as IDocument values with optional cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LANLADOR.Serialization.Abstractions;

namespace ZALDEREN.ClaimLifecycle.Abstractions.Claims;

public interface IClaimsService
{
    Task SubmitClaimAsync(IDocument claimDocument, CancellationToken cancellationToken = default);
    Task<IEnumerable<IDocument>> ListResponseFilesAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<IDocument>> GetResponseFilesAsync(IEnumerable<IDocument> responseDocuments, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes and returns document sequences; the signature alone does not say whether results match
    /// inputs one to one.
    /// </summary>
    Task<IEnumerable<IDocument>> ArchiveResponseFilesAsync(IEnumerable<IDocument> responseDocuments, CancellationToken cancellationToken = default);
}
