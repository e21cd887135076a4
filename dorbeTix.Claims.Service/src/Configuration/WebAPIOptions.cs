namespace dorbeTix.Claims.Service.Configuration;

/// <summary>
/// Root options node; each property holds the options of one child node.
/// </summary>
internal class WebAPIOptions
{
    /// <summary>
    /// Gets the configuration node name.
    /// </summary>
    public const string NODE = "WebAPI";

    /// <summary>
    /// Gets or sets the Eligibility node.
    /// </summary>
    public EligibilityOptions Eligibility { get; set; }
    public ClaimsOptions Claims { get; set; }
    public SecurityOptions Security { get; set; } 
}
