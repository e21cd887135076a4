namespace LANLADOR.Security.SecretManagement.Abstractions;

/// <summary>
/// Describes one version of a secret without its value.
/// </summary>
public interface ISecretMetadata
{
    string GetId();

    int GetVersion();

    DateTime GetCreationDate();

    string GetCreatedByApp();
}
