namespace dorbeTix.Relay.Svc.Configuration;

using dorbeTix.Relay.Formatters;
using System;
using System.Collections.Generic;

/// <summary>
/// Defines the <see cref="FormatterOptions" />.
/// </summary>
public class FormatterOptions : IFormatterOptions
{
    /// <summary>
    /// Defines the NODE.
    /// </summary>
    public const string NODE = "Formatter";

    /// <summary>
    /// Gets or sets the Type.
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Specifies when the formatter should run.
    /// </summary>
    public FormatTarget Target { get; set; }

    /// <summary>
    /// Gets or sets the Properties.
    /// </summary>
    public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the live dictionary, so callers that modify it change these options.
    /// </summary>
    public IDictionary<string, object> GetProperties()
    {
        return Properties;
    }

    /// <summary>
    /// Targets for the formatters.
    /// </summary>
    public enum FormatTarget
    {
        /// <summary>
        /// Values bind from configuration by name; when Target is absent it defaults to Input, the
        /// first member.
        /// </summary>
        Input,
        Output
    }
}
