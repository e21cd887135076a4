namespace dorbeTix.Relay.Svc.Configuration;

using System.Collections.Generic;

/// <summary>
/// Defines the <see cref="EligibilityOptions" />.
/// </summary>
internal class EligibilityOptions
{
    /// <summary>
    /// Defines the NODE.
    /// </summary>
    public const string NODE = "Eligibility";

    /// <summary>
    /// Gets or sets the ActiveServiceProvider.
    /// </summary>
    public string ActiveServiceProvider { get; set; }

    /// <summary>
    /// Gets or sets the ServiceProviders.
    /// </summary>
    public List<ServiceProviderOptions> ServiceProviders { get; set; }
}
