/*
 * Read-only listing entry exposed through ISecretMetadata. The setters are internal, so it is
 * filled by ToMetadata within this assembly.
 */
using System.Diagnostics.CodeAnalysis;
using LANLADOR.Security.SecretManagement.Abstractions;

namespace ZALDEREN.Security.SecretManagement.Database.Models.DTO;

[ExcludeFromCodeCoverage]
internal class SecretMetadata : ISecretMetadata
{
    public int Id { get; internal set; }
    public string Name { get; internal set; }
    public int Version { get; internal set; }
    public DateTime CreatedAt { get; internal set; }
    public string CreatedByApp { get; internal set; }
    
    /// <summary>
    /// The interface's ID is the secret name; no getter returns the numeric row Id.
    /// </summary>
    public string GetId() => Name;
    public int GetVersion() => Version;
    public DateTime GetCreationDate() => CreatedAt;
    public string GetCreatedByApp() => CreatedByApp;
}
