/*
 * Stores secrets through a database accessor and a crypto service. Each public operation first
 * logs, throws if its token is already cancelled, and validates its arguments through
 * ExceptionHelper. Reads then fetch an entity and decrypt its Secret with its stored Salt. Writes
 * first check existence, then encrypt the plain value with a fresh salt and pass the ciphertext
 * and salt to the accessor. A missing secret raises SecretNotFoundException, and creating an
 * existing ID raises InvalidOperationException. The class keeps no state beyond its three injected
 * collaborators.
 */
using ZALDEREN.Security.SecretManagement.Database.Accessors;
using ZALDEREN.Security.SecretManagement.Database.Extensions;
using ZALDEREN.Security.SecretManagement.Database.Models;
using ZALDEREN.Security.SecretManagement.Database.Utility;
using ZALDEREN.Security.SecretManagement.Database.Utility.Helpers;
using LANLADOR.Security.SecretManagement.Abstractions;
using Microsoft.Extensions.Logging;

namespace ZALDEREN.Security.SecretManagement.Database;

internal sealed class DorbeTixDatabaseSecretManagerAsync : ISecretManagerAsync
{
    private readonly ISecretsDatabaseAccessorAsync _secretsDatabaseAccessor;
    private readonly ILogger<DorbeTixDatabaseSecretManagerAsync> _logger;
    private readonly ISecretCryptoService _secretCryptoService;

    /// <summary>
    /// The arguments are stored as given. The DI registration and SecretManagementFactory both
    /// construct this class with all three collaborators.
    /// </summary>
    internal DorbeTixDatabaseSecretManagerAsync(ISecretsDatabaseAccessorAsync secretsDatabaseAccessor, ILogger<DorbeTixDatabaseSecretManagerAsync> logger, ISecretCryptoService secretCryptoService)
    {
        _secretsDatabaseAccessor = secretsDatabaseAccessor;
        _logger = logger;
        _secretCryptoService = secretCryptoService;
    }

    public async Task<string> GetSecretAsync(string secretId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Getting secretEntity with ID {SecretId}", secretId);
        // Cancellation is checked here only before any work starts. After that the token is passed
        // on to the accessor calls, but not to decryption.
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Cancellation requested for GetSecretAsync with ID {SecretId}", secretId);
            cancellationToken.ThrowIfCancellationRequested();
        }

        ExceptionHelper.ThrowIfNullOrEmpty(secretId, nameof(secretId));

        SecretEntity secretEntity = await _secretsDatabaseAccessor.GetSecretAsync(secretId, cancellationToken);
        // A null entity from the accessor means no row matched. It becomes SecretNotFoundException
        // before decryption is attempted.
        EnsureSecretIsNotNull(secretId, secretEntity);

        return await _secretCryptoService.DecryptAsync(secretEntity?.Secret, secretEntity?.Salt);
    }

    public async Task<string> GetSecretAsync(string secretId, int version, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Getting secretEntity with ID {SecretId} and version {Version}", secretId, version);
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Cancellation requested for GetSecretAsync with ID {SecretId} and version {Version}", secretId, version);
            cancellationToken.ThrowIfCancellationRequested();
        }

        ExceptionHelper.ThrowIfNullOrEmpty(secretId, nameof(secretId));
        // Version 0 is treated as unset and rejected with ArgumentNullException. Negative versions
        // are passed through to the accessor.
        ExceptionHelper.ThrowIfDefault(version, nameof(version));

        SecretEntity secretEntity = await _secretsDatabaseAccessor.GetSecretAsync(secretId, version, cancellationToken);
        EnsureSecretIsNotNull(secretId, secretEntity);

        return await _secretCryptoService.DecryptAsync(secretEntity?.Secret, secretEntity?.Salt);
    }

    public async Task CreateSecretAsync(string secretId, string secretValue, string secretDescription = null, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Creating secret with ID {SecretId}", secretId);
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Cancellation requested for CreateSecretAsync with ID {SecretId}", secretId);
            cancellationToken.ThrowIfCancellationRequested();
        }

        ExceptionHelper.ThrowIfNullOrEmpty(secretId, nameof(secretId));
        ExceptionHelper.ThrowIfNullOrEmpty(secretValue, nameof(secretValue));

        // Existence is checked before encrypting, so a duplicate ID fails without generating a
        // salt or calling the encryptor.
        await EnsureSecretDoesNotExistsAsync(secretId, cancellationToken);

        (string encryptedValue, string salt) = await _secretCryptoService.EncryptAsync(secretValue);
        // The salt is stored with the ciphertext because GetSecretAsync needs that same salt to
        // decrypt.
        await _secretsDatabaseAccessor.CreateSecretAsync(secretId, encryptedValue, salt, secretDescription, cancellationToken);
    }

    public async Task UpdateSecretAsync(string secretId, string secretValue, string secretDescription = null, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Updating secret with ID {SecretId}", secretId);
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Cancellation requested for UpdateSecretAsync with ID {SecretId}", secretId);
            cancellationToken.ThrowIfCancellationRequested();
        }

        ExceptionHelper.ThrowIfNullOrEmpty(secretId, nameof(secretId));
        ExceptionHelper.ThrowIfNullOrEmpty(secretValue, nameof(secretValue));

        // Update requires the ID to exist already. Otherwise SecretNotFoundException is thrown and
        // nothing is encrypted or written.
        await EnsureSecretExistsAsync(secretId, cancellationToken);

        (string encryptedValue, string salt) = await _secretCryptoService.EncryptAsync(secretValue);
        // Each update encrypts with a newly generated salt, and the new salt goes to the accessor
        // together with the new ciphertext.
        await _secretsDatabaseAccessor.UpdateSecretAsync(secretId, encryptedValue, salt, secretDescription, cancellationToken);
    }

    public async Task DeleteSecretAsync(string secretId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Deleting secret with ID {SecretId}", secretId);
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Cancellation requested for DeleteSecretAsync with ID {SecretId}", secretId);
            cancellationToken.ThrowIfCancellationRequested();
        }

        ExceptionHelper.ThrowIfNullOrEmpty(secretId, nameof(secretId));

        // Deleting a missing ID throws SecretNotFoundException rather than completing quietly.
        await EnsureSecretExistsAsync(secretId, cancellationToken);
        await _secretsDatabaseAccessor.DeleteSecretAsync(secretId, cancellationToken);
    }

    public async Task<IEnumerable<ISecretMetadata>> ListSecretsAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Listing secrets");
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Cancellation requested for ListSecretsAsync");
            cancellationToken.ThrowIfCancellationRequested();
        }

        // No argument validation applies here; the accessor's entities are mapped as returned.
        var secretEntities = await _secretsDatabaseAccessor.ListSecretsAsync(cancellationToken);
        // Select is lazy, so ToMetadata runs when the caller enumerates the result, not inside
        // this method.
        return secretEntities.Select(x => x.ToMetadata());
    }

    /// <summary>
    /// Shared by update and delete: asks the accessor whether the ID exists and throws
    /// SecretNotFoundException when it does not.
    /// </summary>
    private async Task EnsureSecretExistsAsync(string secretId, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked again because the token may have been cancelled after the public
        // method's own check.
        if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();

        bool secretExists = await _secretsDatabaseAccessor.SecretExistsAsync(secretId, cancellationToken);
        if (!secretExists)
        {
            _logger.LogWarning("SecretEntity with ID {SecretId} does not exist", secretId);
            ExceptionHelper.ThrowSecretNotFound(secretId);
        }
    }

    /// <summary>
    /// Guard used only by create, the inverse of EnsureSecretExistsAsync: an existing ID is logged
    /// and rejected with InvalidOperationException.
    /// </summary>
    private async Task EnsureSecretDoesNotExistsAsync(string secretId, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested) cancellationToken.ThrowIfCancellationRequested();

        bool secretExists = await _secretsDatabaseAccessor.SecretExistsAsync(secretId, cancellationToken);
        if (secretExists)
        {
            _logger.LogWarning("SecretEntity with ID {SecretId} already exists", secretId);
            throw new InvalidOperationException($"SecretEntity with ID {secretId} already exists.");
        }
    }

    /// <summary>
    /// Reads call this after a direct fetch instead of a separate existence query, so each read
    /// needs only one accessor call for its row.
    /// </summary>
    private void EnsureSecretIsNotNull(string secretId, SecretEntity secretEntity)
    {
        if (secretEntity != null) return;

        _logger.LogWarning("SecretEntity with ID {SecretId} does not exist", secretId);
        ExceptionHelper.ThrowSecretNotFound(secretId);
    }
}
