using System.Collections.Generic;
using dorbeTix.Claims.Service.Formatters;

namespace dorbeTix.Claims.Service.Configuration;

/// <summary>
/// Represents the configurable options used by an EDI formatter.
/// </summary>
/// <seealso cref="IFormatterOptions" />
public class FormatterOptions : IFormatterOptions
{
    /// <summary>
    /// The configurational node name.
    /// </summary>
    public const string NODE = "Formatter";

    /// <summary>
    /// Gets or sets the target type used when formatting an EDI message.
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Gets or sets the target used when formatting an EDI message.
    /// </summary>
    public FormatTarget Target { get; set; }

    /// <summary>
    /// Gets or sets the dictionary containing additional properties used when formatting an EDI
    /// message.
    /// </summary>
    public Dictionary<string, object> Properties { get; set; } =
        new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Represents the possible formatter targets.
    /// </summary>
    public enum FormatTarget
    {
        Input,
        Output
    }

    /// <summary>
    /// Gets the dictionary containing additional properties used when formatting an EDI message.
    /// </summary>
    public IDictionary<string, object> GetProperties()
    {
        // Returns the same dictionary instance, so edits through the interface change these
        // options. Keys are case-insensitive only while the default dictionary is kept; one
        // assigned through the setter keeps its own comparer.
        return Properties;
    }
}
