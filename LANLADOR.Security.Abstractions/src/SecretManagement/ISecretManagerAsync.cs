namespace LANLADOR.Security.SecretManagement.Abstractions;

/// <summary>
/// Stores named secrets by version: create writes the first version, update adds the next one, and
/// a read without a version returns the newest.
/// </summary>
public interface ISecretManagerAsync
{
    Task<string> GetSecretAsync(string secretId, CancellationToken cancellationToken = default);

    Task<string> GetSecretAsync(string secretId, int version, CancellationToken cancellationToken = default);

    Task CreateSecretAsync(string secretId, string secretValue, string secretDescription = null, CancellationToken cancellationToken = default);

    Task UpdateSecretAsync(string secretId, string secretValue, string secretDescription = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes every version of the secret.
    /// </summary>
    Task DeleteSecretAsync(string secretId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The newest version of each secret, without its value.
    /// </summary>
    Task<IEnumerable<ISecretMetadata>> ListSecretsAsync(CancellationToken cancellationToken = default);
}
