namespace dorbeTix.Relay.Svc.Validation;

using System;

/// <summary>
/// Defines the <see cref="InvalidConfigurationException" />.
/// </summary>
internal class InvalidConfigurationException : InvalidOperationException
{
    /// <summary>
    /// Gets or sets the Configuration.
    /// </summary>
    public string Configuration { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidConfigurationException"/> class.
    /// </summary>
    public InvalidConfigurationException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InvalidConfigurationException"/> class.
    /// </summary>
    /// <param name="configuration">The configuration<see cref="string"/>.</param>
    /// <param name="message">The message<see cref="string"/>.</param>
    public InvalidConfigurationException(string configuration, string message)
        : base(message)
    {
        // Holds the name of the configuration entry that failed, for example
        // "ActiveServiceProvider".
        Configuration = configuration;
    }
}
