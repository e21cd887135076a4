namespace dorbeTix.Relay.Svc.Configuration;


/// <summary>
/// Defines the <see cref="WebAPIOptions" />.
/// </summary>
internal class WebAPIOptions
{
    /// <summary>
    /// Defines the NODE.
    /// </summary>
    public const string NODE = "WebAPI";

    /// <summary>
    /// Gets or sets the Eligibility.
    /// </summary>
    public EligibilityOptions Eligibility { get; set; }
}
