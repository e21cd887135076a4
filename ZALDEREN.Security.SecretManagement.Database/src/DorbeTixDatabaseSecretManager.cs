/*
 * Provides a synchronous ISecretManager by forwarding each call to the wrapped ISecretManagerAsync
 * and blocking with GetAwaiter().GetResult(). Validation, existence checks, encryption and
 * not-found errors all come from the async manager. They surface here as the original exception,
 * not as an AggregateException.
 */
using LANLADOR.Security.SecretManagement.Abstractions;

namespace ZALDEREN.Security.SecretManagement.Database;

internal sealed class DorbeTixDatabaseSecretManager : ISecretManager
{
    private readonly ISecretManagerAsync _secretManagerAsync;

    public DorbeTixDatabaseSecretManager(ISecretManagerAsync secretManagerAsync)
    {
        // Null is rejected at construction, so every later call can use the wrapped manager
        // without a check.
        _secretManagerAsync = secretManagerAsync ?? throw new ArgumentNullException(nameof(secretManagerAsync));
    }

    public string GetSecret(string secretId) 
        => _secretManagerAsync.GetSecretAsync(secretId)
             .GetAwaiter()
             .GetResult();

    public string GetSecret(string secretId, int version) 
        => _secretManagerAsync.GetSecretAsync(secretId, version)
            .GetAwaiter()
            .GetResult();

    /// <summary>
    /// No description or cancellation token is passed, so the async defaults apply: a null
    /// description and no cancellation.
    /// </summary>
    public void CreateSecret(string secretId, string secretValue) 
        => _secretManagerAsync.CreateSecretAsync(secretId, secretValue)
            .GetAwaiter()
            .GetResult();
    
    public void UpdateSecret(string secretId, string secretValue) 
        => _secretManagerAsync.UpdateSecretAsync(secretId, secretValue)
            .GetAwaiter()
            .GetResult();

    public void DeleteSecret(string secretId) 
        => _secretManagerAsync.DeleteSecretAsync(secretId)
            .GetAwaiter()
            .GetResult();

    public IEnumerable<ISecretMetadata> ListSecrets()
        => _secretManagerAsync.ListSecretsAsync()
            .GetAwaiter()
            .GetResult();
}
