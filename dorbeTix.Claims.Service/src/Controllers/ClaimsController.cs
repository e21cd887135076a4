/*
 * Exposes authenticated HTTP endpoints that submit claim documents and that list, fetch and
 * archive response files, passing each request to IClaimsService. Submitted documents are
 * decrypted before they reach the service, and fetched response documents are encrypted before
 * they are returned. The service therefore works with plaintext while the client exchanges
 * ciphertext. Every action uses the same catch ladder: ClaimsException and configuration errors
 * become problem responses, and argument errors become a 400 carrying ClaimsBadRequestResponse.
 * Anything else becomes a generic 500, with only the exception message logged.
 */
using ZALDEREN.ClaimLifecycle.Abstractions.Claims;
using LANLADOR.Security.Abstractions.Cryptography;
using LANLADOR.Security.Abstractions.Cryptography.Generic;
using Asp.Versioning;
using dorbeTix.Claims.Service.Requests;
using dorbeTix.Claims.Service.Responses;
using dorbeTix.Claims.Service.Validation;
using Claims.SeltaNor.SFTP.Model;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace dorbeTix.Claims.Service.Controllers;


/// <summary>
/// Every action requires an authenticated caller, which means a valid token under the default
/// "Bearer" scheme set up in the JWT configuration. Routes combine with the action templates, for
/// example api/Claims/1.0/org/{organizationId}/submit.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class ClaimsController : ControllerBase
{
    /// <summary>
    /// The helper methods below dispose the decryptor and the encryptor after using them, when
    /// those services implement IDisposable.
    /// </summary>
    private readonly IDecryptor<string, string> _decryptor;
    private readonly IEncryptor<string, string> _encryptor;
    private readonly ILogger<ClaimsController> _logger;
    private readonly IClaimsService _claimsService;

    public ClaimsController(ILogger<ClaimsController> logger, IClaimsService claimsService, IDecryptor<string, string> decryptor, IEncryptor<string, string> encryptor)
    {
        _decryptor = decryptor;
        _encryptor = encryptor;

        _logger = logger;
        _claimsService = claimsService;
    }

    /// <summary>
    /// Submit a organization claim document.
    /// </summary>
    /// <param name="organizationId">The organization ID the claim document should be assocated with.</param>
    /// <param name="document">The claim document to submit.</param>
    [ApiVersion("1.0")]
    [HttpPost("{v:apiVersion}/org/{organizationId}/submit")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ClaimsBadRequestResponse), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> SubmitAsync(string organizationId, [FromBody] SubmitClaimDocument document)
    {
        try
        {
            _logger.LogInformation("A claims submission document was received.");

            // Both null checks throw ArgumentNullException, which is an ArgumentException, so a
            // null argument lands in the 400 branch rather than the generic 500.
            ArgumentNullException.ThrowIfNull(organizationId);
            ArgumentNullException.ThrowIfNull(document);

            // Empty or whitespace-only content or file name is rejected before any decryption is
            // attempted.
            if (string.IsNullOrWhiteSpace(document.Document))
            {
                return BadRequest(new ClaimsBadRequestResponse() { Message = "Post message had no content." });
            }

            if (string.IsNullOrWhiteSpace(document.FileName))
            {
                return BadRequest(new ClaimsBadRequestResponse() { Message = "Post message had no file name." });
            }

            _logger.LogInformation("Forwarding the claims message to the claims service.");
            _logger.LogDebug("Claims file name: {fileName}", document.FileName);

            // Decryption replaces document.Document on the same object, so the service call below
            // receives the plaintext.
            await DecryptDocumentAsync(document);

            await _claimsService.SubmitClaimAsync(document);

            _logger.LogInformation("Returning response.");
            return Ok();

        }
        catch (ZALDEREN.ClaimLifecycle.Abstractions.Exceptions.ClaimsException ex)
        {
            _logger.LogError(ex, "A ClaimsException has occurred.");
            // Problem produces a 500 ProblemDetails that carries the exception's own message to
            // the client.
            return Problem(ex.Message);
        }
        catch (ArgumentException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return BadRequest(new ClaimsBadRequestResponse() { Message = "SubmitAsync received bad arguments or POST content." });
        }
        catch (InvalidConfigurationException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return Problem("An invalid configuration was set in the server!");
        }
        catch (Exception ex)
        {
            _logger.LogError("{message}", ex.Message);
            // Only the message is logged here, not the exception and its stack trace.
            return Problem("An internal error has occured! More information can be found in the logs.");
        }
    }


    /// <summary>
    /// Lists response file descriptors from the claims service and returns them without passing
    /// through the encryptor.
    /// </summary>
    [ApiVersion("1.0")]
    [HttpGet("{v:apiVersion}/org/{organizationId}/response/list")]
    [ProducesResponseType(typeof(IEnumerable<ResponseDocumentInfo>), 200)]
    [ProducesResponseType(typeof(ClaimsBadRequestResponse), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> ListResponseFilesAsync(string organizationId)
    {
        try
        {
            _logger.LogInformation("A request for listing response files was received.");

            ArgumentNullException.ThrowIfNull(organizationId);

            _logger.LogInformation("Forwarding the request to the claims plugin.");
            var responseFiles = await _claimsService.ListResponseFilesAsync();
            _logger.LogInformation("Received {count} response files from the plugin.", responseFiles.Count());

            _logger.LogInformation("Returning response.");
            return Ok(responseFiles);
        }
        catch (ZALDEREN.ClaimLifecycle.Abstractions.Exceptions.ClaimsException ex)
        {
            _logger.LogError(ex, "A ClaimsException has occurred.");
            return Problem(ex.Message);
        }
        catch (ArgumentException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return BadRequest(new ClaimsBadRequestResponse() { Message = "ListResponseFilesAsync received bad arguments." });
        }
        catch (InvalidConfigurationException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return Problem("An invalid configuration was set in the server!");
        }
        catch (Exception ex)
        {
            _logger.LogError("{message}", ex.Message);
            _logger.LogError(ex, ex.Message);
            return Problem("An internal error has occured! More information can be found in the logs.");
        }
    }

    /// <summary>
    /// Fetches the requested response files and returns their content encrypted. The request body
    /// uses the same ResponseDocumentInfo type that the list endpoint returns.
    /// </summary>
    [ApiVersion("1.0")]
    [HttpPost("{v:apiVersion}/org/{organizationId}/response")]
    [ProducesResponseType(typeof(IEnumerable<ResponseDocument>), 200)]
    [ProducesResponseType(typeof(ClaimsBadRequestResponse), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> GetResponseFilesAsync(string organizationId, IEnumerable<ResponseDocumentInfo> request)
    {
        try
        {
            _logger.LogInformation("A request for retrieving response files was received.");

            ArgumentNullException.ThrowIfNull(organizationId);
            ArgumentNullException.ThrowIfNull(request);
            // An empty request returns an empty 200 list without calling the service.
            if (!request.Any())
            {
                _logger.LogInformation("No response documents to download.");
                return Ok(Enumerable.Empty<ResponseDocument>());
            }

            _logger.LogInformation("Forwarding the request to the claims plugin.");
            var responseFiles = await _claimsService.GetResponseFilesAsync(request);
            _logger.LogInformation("Received {count} response files from the plugin.", responseFiles.Count());

            _logger.LogInformation("Encrypting response files.");
            // If the service result is not a sequence of ResponseDocument, the as-cast yields
            // null. Parallel.ForEachAsync rejects a null source with ArgumentNullException, which
            // the ArgumentException branch turns into a 400. Otherwise, encryption writes
            // ciphertext into the Document property of the items.
            await EncryptDocumentsAsync(responseFiles as IEnumerable<ResponseDocument>);

            _logger.LogInformation("Returning response.");
            return Ok(responseFiles);
        }
        catch (ZALDEREN.ClaimLifecycle.Abstractions.Exceptions.ClaimsException ex)
        {
            _logger.LogError(ex, "A ClaimsException has occurred.");
            return Problem(ex.Message);
        }
        catch (ArgumentException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return BadRequest(new ClaimsBadRequestResponse() { Message = "GetResponseFilesAsync received bad arguments or POST content." });
        }
        catch (InvalidConfigurationException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return Problem("An invalid configuration was set in the server!");
        }
        catch (Exception ex)
        {
            _logger.LogError("{message}", ex.Message);
            return Problem("An internal error has occured! More information can be found in the logs.");
        }
    }


    /// <summary>
    /// Archives the requested response files and reports an outcome for each file.
    /// </summary>
    [ApiVersion("1.0")]
    [HttpPost("{v:apiVersion}/org/{organizationId}/response/archive")]
    [ProducesResponseType(typeof(IEnumerable<ArchivedResponseDocument>), 200)]
    [ProducesResponseType(typeof(IEnumerable<ArchivedResponseDocument>), 207)]
    [ProducesResponseType(typeof(ClaimsBadRequestResponse), 400)]
    [ProducesResponseType(typeof(ProblemDetails), 500)]
    public async Task<IActionResult> ArchiveResponseFilesAsync(string organizationId, IEnumerable<ResponseDocumentInfo> request)
    {
        try
        {
            _logger.LogInformation("A request for archiving response files was received.");

            ArgumentNullException.ThrowIfNull(organizationId);
            ArgumentNullException.ThrowIfNull(request);
            if (!request.Any())
            {
                _logger.LogInformation("No response documents to archive.");
                return Ok(Enumerable.Empty<ArchivedResponseDocument>());
            }

            _logger.LogInformation("Forwarding the request to the claims plugin.");
            var archiveFilesResult = await _claimsService.ArchiveResponseFilesAsync(request);
            // Only ArchivedResponseDocument items are kept, and any other result items are left
            // out of the response.
            var archiveResponseFiles = archiveFilesResult.OfType<ArchivedResponseDocument>();
            _logger.LogInformation("Received {count} response files from the plugin.", archiveResponseFiles.Count());

            // A partial failure returns 207 with every item so the caller can see which files
            // failed. For example, three results with one IsArchived false give 207 listing all
            // three, while three archived results give 200.
            if (archiveResponseFiles.Any(x => !x.IsArchived))
            {
                _logger.LogWarning("Some files could not be archived.");
                return StatusCode(StatusCodes.Status207MultiStatus, archiveResponseFiles);
            }

            _logger.LogInformation("Returning response.");
            return Ok(archiveResponseFiles);
        }
        catch (ZALDEREN.ClaimLifecycle.Abstractions.Exceptions.ClaimsException ex)
        {
            _logger.LogError(ex, "A ClaimsException has occurred.");
            return Problem(ex.Message);
        }
        catch (ArgumentException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return BadRequest(new ClaimsBadRequestResponse() { Message = "ArchiveResponseFilesAsync received bad arguments or POST content." });
        }
        catch (InvalidConfigurationException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return Problem("An invalid configuration was set in the server!");
        }
        catch (Exception ex)
        {
            _logger.LogError("{message}", ex.Message);
            return Problem("An internal error has occured! More information can be found in the logs.");
        }
    }

    /// <summary>
    /// Decrypts the submitted document using the configured decryptor.
    /// </summary>
    /// <param name="document">The document to decrypt.</param>
    /// <returns>An asynchronous task.</returns>
    private async Task DecryptDocumentAsync(SubmitClaimDocument document)
    {
        // A disposable decryptor is disposed right after this single decryption. The early return
        // keeps the decryption below from running a second time.
        if (_decryptor is IDisposable disposable)
        {
            using (disposable)
            {
                document.Document = await _decryptor.DecryptAsync(document.Document);
                return;
            }
        }

        // A decryptor that is not disposable is used and left as is.
        document.Document = await _decryptor.DecryptAsync(document.Document);
    }

    /// <summary>
    /// Encrypts the documents inside the collection using the configured encryptor.
    /// Note that this will overwrite the documents that was inside the collection using
    /// ciphertext rather than plaintext.
    /// </summary>
    /// <param name="documents">The payload collection to encrypt.</param>
    /// <returns>An asynchronous task.</returns>
    private async Task EncryptDocumentsAsync(IEnumerable<ResponseDocument> documents)
    {
        // Takes a quarter of the logical processors, truncated: 8 processors give 2 and 16 give 4,
        // while 1 to 3 give 0.
        var maxThreads = (int)(Environment.ProcessorCount * 0.25);
        // Zero is raised to 1 because ParallelOptions rejects 0 as a degree of parallelism.
        if (maxThreads == 0)
        {
            maxThreads = 1;
        }
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxThreads
        };

        // Each task writes only its own item's Document, and the loop's cancellation token is
        // passed through to the encryptor.
        await Parallel.ForEachAsync(documents, parallelOptions, async (document, cancellationToken) =>
        {
            // Entries whose file does not exist are skipped and keep their Document unchanged.
            if (!document.FileExist)
            {
                return;
            }

            document.Document = await _encryptor.EncryptAsync(document.Document, cancellationToken);
        });

        // Disposal happens only after the awaited loop has finished, so no encryption is still
        // running when the encryptor is disposed.
        if (_encryptor is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}
