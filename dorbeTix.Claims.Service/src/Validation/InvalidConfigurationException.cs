/*
 * Signals a missing or invalid setting and keeps the setting's name in Configuration; handlers
 * that catch InvalidOperationException also catch it.
 */
namespace dorbeTix.Claims.Service.Validation;

internal class InvalidConfigurationException : InvalidOperationException
{
    public string? Configuration { get; set; }

    public InvalidConfigurationException ()
    {
    }

    public InvalidConfigurationException ( string configuration, string message ) : base ( message )
    {
        Configuration = configuration;
    }
}
