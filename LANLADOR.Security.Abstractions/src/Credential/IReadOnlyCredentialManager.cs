/*
 * Looks up a credential by token string and returns it as the caller-chosen ICredential type,
 * either synchronously or asynchronously with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Credential;

public interface IReadOnlyCredentialManager
{
    TCredential GetCredential<TCredential>(string token) where TCredential : ICredential;

    Task<TCredential> GetCredentialAsync<TCredential>(string token, CancellationToken cancellationToken = default) where TCredential : ICredential;
}
