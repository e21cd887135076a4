/*
 * Holds string constants for configuration keys, service providers and web API types.
 * EligibilityService compares the configured provider name and ActiveApi against
 * SERVICE_PROVIDER_SELTANOR and WEBAPI_TYPE_SOAP_GEN, ignoring case.
 */
namespace dorbeTix.Relay.Svc.Configuration;

/// <summary>
/// Defines the <see cref="Define" />.
/// </summary>
internal static class Define
{
    public const string ACTIVE_API = "ActiveApi";
    public const string ACTIVE_SERVICE_PROVIDER = "ActiveServiceProvider";

    public const string SERVICE_PROVIDER_SELTANOR = "SeltaNor";

    public const string SVC_WEBAPI = "WebAPI";
    public const string SVC_WEBAPI_ELIGIBILITY = "Eligibility";

    public const string WEBAPI_TYPE_REST = "REST";
    public const string WEBAPI_TYPE_SOAP_GEN = "SOAP_GEN";

    public const string MESSAGE_FORMATTER = "MessageFormatter";
}
