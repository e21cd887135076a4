namespace LANLADOR.Security.SecretManagement.Abstractions;

/// <summary>
/// Thrown when no secret, or no such version of it, is stored under the given ID.
/// </summary>
public class SecretNotFoundException : Exception
{
    public SecretNotFoundException(string secretId)
        : base($"Secret with ID {secretId} was not found.")
    {
    }
}
