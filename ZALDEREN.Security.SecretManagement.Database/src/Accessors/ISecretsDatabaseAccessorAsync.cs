using ZALDEREN.Security.SecretManagement.Database.Models;

namespace ZALDEREN.Security.SecretManagement.Database.Accessors;

/// <summary>
/// Reads and writes the rows of the secrets table, one row for each version of a secret. Values
/// arrive and leave encrypted; a missing secret or version reads as null.
/// </summary>
internal interface ISecretsDatabaseAccessorAsync
{
    /// <summary>
    /// The newest version of the secret.
    /// </summary>
    Task<SecretEntity> GetSecretAsync(string secretId, CancellationToken cancellationToken = default);

    Task<SecretEntity> GetSecretAsync(string secretId, int version, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes version 1 of a secret that is not stored yet.
    /// </summary>
    Task CreateSecretAsync(string secretId, string encryptedValue, string salt, string description, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds the next version of a stored secret.
    /// </summary>
    Task UpdateSecretAsync(string secretId, string encryptedValue, string salt, string description, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes every version of the secret.
    /// </summary>
    Task DeleteSecretAsync(string secretId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The newest version of each secret.
    /// </summary>
    Task<IEnumerable<SecretEntity>> ListSecretsAsync(CancellationToken cancellationToken = default);

    Task<bool> SecretExistsAsync(string secretId, CancellationToken cancellationToken = default);
}
