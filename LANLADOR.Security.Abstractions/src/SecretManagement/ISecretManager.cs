/*
 * Blocking secret operations; unlike the asynchronous form, create and update take no description
 * and no call takes a cancellation token.
 */
namespace LANLADOR.Security.SecretManagement.Abstractions;

/// <summary>
/// Synchronous counterpart of <see cref="ISecretManagerAsync"/>.
/// </summary>
public interface ISecretManager
{
    string GetSecret(string secretId);

    string GetSecret(string secretId, int version);

    void CreateSecret(string secretId, string secretValue);

    void UpdateSecret(string secretId, string secretValue);

    void DeleteSecret(string secretId);

    IEnumerable<ISecretMetadata> ListSecrets();
}
