namespace dorbeTix.Relay.Svc.Configuration;


/// <summary>
/// Defines the <see cref="ServiceProviderOptions" />.
/// </summary>
internal class ServiceProviderOptions
{
    /// <summary>
    /// Defines the NODE.
    /// </summary>
    public const string NODE = "ServiceProvider";

    /// <summary>
    /// Gets or sets the ActiveApi.
    /// </summary>
    public string ActiveApi { get; set; }

    /// <summary>
    /// Gets or sets the Name.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the formatters to execute.
    /// </summary>
    public FormatterOptions[] Formatters { get; set; }
}
