/*
 * Exposes a POST endpoint that reads an EDI message from the form body, passes it to the
 * registered IEligibilityContract and returns the reply as content. Each failure is thrown as an
 * exception, logged, and mapped by type to an HTTP result: ArgumentException to 400,
 * CommunicationException to 404, and configuration or other errors to a problem response.
 */
namespace dorbeTix.Relay.Svc.Controllers;

using Asp.Versioning;
using dorbeTix.Relay.Svc.Contract;
using dorbeTix.Relay.Svc.Validation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;

/// <summary>
/// Defines the <see cref="EligibilityV1Controller" />.
/// </summary>
[ApiController]
[ApiVersion("1.0")]
[Route("api/{v:apiVersion}/eligibility")]
public class EligibilityV1Controller : ControllerBase
{
    private readonly ILogger<EligibilityV1Controller> _logger;
    private readonly IEligibilityContract _eligibilityService;

    /// <summary>
    /// Initializes a new instance of the <see cref="EligibilityV1Controller"/> class.
    /// </summary>
    /// <param name="logger">The logger<see cref="ILogger{EligibilityV1Controller}"/>.</param>
    /// <param name="eligibilityService">The eligibilityService<see cref="IEligibilityContract"/>.</param>
    public EligibilityV1Controller(ILogger<EligibilityV1Controller> logger, IEligibilityContract eligibilityService)
    {
        _logger = logger;
        _eligibilityService = eligibilityService;
    }

    /// <summary>
    /// The LookupAsync.
    /// </summary>
    /// <returns>The <see cref="Task{IActionResult}"/>.</returns>
    /// <exception cref="ArgumentException">.</exception>
    [HttpPost("Lookup")]
    public async Task<IActionResult> LookupAsync()
    {
        try
        {
            _logger.LogInformation("An eligibility lookup request was received.");

            // Reading Form parses the body as form data; a request without a form content type
            // throws InvalidOperationException here, which only the last catch handles, giving a
            // 500 problem result.
            if (HttpContext.Request.Form == null)
            {
                throw new ArgumentException("Post message had no attached form.");
            }

            if (HttpContext.Request.Form.Count <= 0)
            {
                throw new ArgumentException("Post message had no content.");
            }

            // The EDI text is taken from the first form key, not from a value: a raw body posted
            // without '=' parses into a key with an empty value. Any further keys are ignored.
            var ediMessage = HttpContext.Request.Form.Keys.FirstOrDefault();
            if (string.IsNullOrEmpty(ediMessage))
            {
                throw new ArgumentException("Post message content was null.");
            }

            _logger.LogInformation("Forwarding the EDI message to the eligibility service.");
            _logger.LogDebug("EDI message was: {ediMessage}", ediMessage);

            // An ArgumentException from the service, including ArgumentNullException, also ends in
            // the 400 branch below.
            var response = await _eligibilityService.LookupAsync(ediMessage);

            _logger.LogInformation("Returning response.");
            _logger.LogDebug("Response was: {response}", response);
            return Content(response);
        }
        catch (ArgumentException ex)
        {
            _logger.LogError("{message}", ex.Message);
            return BadRequest($"{nameof(LookupAsync)} received bad arguments or POST content.");
        }
        catch (InvalidConfigurationException ex)
        {
            _logger.LogError("{message}", ex.Message);
            // Problem with no status code gives a 500 ProblemDetails response;
            // InvalidConfigurationException derives from InvalidOperationException, so it has to
            // be caught before the general Exception handler.
            return Problem("An invalid configuration was set in the server!");
        }
        catch (CommunicationException ex)
        {
            _logger.LogError("{message}", ex.Message);
            // A failed connection to the external endpoint is reported as 404 rather than as a
            // server error.
            return NotFound("Failed to connect to an external endpoint.");
        }
        catch (Exception ex)
        {
            _logger.LogError("{message}", ex.Message);
            return Problem("An internal error has occured! More information can be found in the logs.");
        }
    }
}
