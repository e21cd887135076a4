/*
 * Accepts an EDI eligibility request posted as form content at api/{version}/eligibility/Lookup.
 * It passes the raw message to IEligibilityContract and returns the reply as a text body.
 * Malformed posts are raised as ArgumentException so they share the 400 branch. A
 * CommunicationException, raised when an external endpoint cannot be reached, maps to 404.
 */
using Asp.Versioning;
using dorbeTix.Claims.Service.Contract;
using dorbeTix.Claims.Service.Requests;
using dorbeTix.Claims.Service.Validation;
using Microsoft.AspNetCore.Mvc;
using System.ServiceModel;

namespace dorbeTix.Claims.Service.Controllers;

[ApiController]
[ApiVersion("1.0")]
[Route("api/{v:apiVersion}/eligibility")]
public class EligibilityV1Controller : ControllerBase
{
    /// <summary>
    /// Gets the ILogger.
    /// </summary>
    private readonly ILogger<EligibilityV1Controller> _logger;
    private readonly IEligibilityContract _eligibilityService;
    /// <summary>
    /// Initializes a new instance of the EligibilityController class.
    /// </summary>
    /// <param name="logger">The ILogger.</param>
    public EligibilityV1Controller(ILogger<EligibilityV1Controller> logger, IEligibilityContract eligibilityService)
    {
        _logger = logger;
        _eligibilityService = eligibilityService;
    }

    /// <summary>
    /// Looks up eligibility.
    /// </summary>
    [HttpPost("Lookup")]
    public async Task<IActionResult> LookupAsync()
    {
        try
        {
            _logger.LogInformation("An eligibility lookup request was received.");
            // Reading Form parses the request body. With a non-form content type, ASP.NET Core
            // throws InvalidOperationException, which ends in the generic 500 branch.
            if (HttpContext.Request.Form == null)
            {
                throw new ArgumentException("Post message had no attached form.");
            }
            if (HttpContext.Request.Form.Count <= 0)
            {
                throw new ArgumentException("Post message had no content.");
            }
            // The EDI message is taken from the first form key, not from a value, so the client
            // must post the message text as that key. When there are several keys, only the first
            // is used.
            var ediMessage = HttpContext.Request.Form.Keys.FirstOrDefault();
            if (string.IsNullOrEmpty(ediMessage))
            {
                throw new ArgumentException("Post message content was null.");
            }

            _logger.LogInformation("Forwarding the EDI message to the eligibility service.");
            // The full EDI message and the reply are written to the log only at Debug level.
            _logger.LogDebug("EDI message was: {ediMessage}", ediMessage);
            string response = await _eligibilityService.LookupAsync(ediMessage);

            _logger.LogInformation("Returning response.");
            _logger.LogDebug("Response was: {response}", response);
            return Content(response);
        }
        catch (ArgumentException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return BadRequest($"{nameof(LookupAsync)} received bad arguments or POST content.");
        }
        catch (dorbeTix.Claims.Service.Validation.InvalidConfigurationException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return Problem("An invalid configuration was set in the server!");
        }
        catch (CommunicationException ex)
        {
            _logger.LogError("{message}", ex.Message);
            // A connection failure surfaces as 404 rather than 500, with a fixed message in place
            // of the exception text.
            return NotFound("Failed to connect to an external endpoint.");
        }
        catch (Exception ex)
        {
            _logger.LogError("{message}", ex.Message);
            return Problem("An internal error has occured! More information can be found in the logs.");
        }
    }
}
