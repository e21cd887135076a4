namespace LANLADOR.Security.SecretManagement.Abstractions;

/// <summary>
/// Hands out the asynchronous manager and the synchronous one built over it.
/// </summary>
public interface ISecretManagementFactory
{
    ISecretManagerAsync GetSecretManagerAsync();

    ISecretManager GetSecretManager();
}
