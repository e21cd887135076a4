/*
 * Holds the argument and not-found throws shared across this project.
 */
using LANLADOR.Security.SecretManagement.Abstractions;

namespace ZALDEREN.Security.SecretManagement.Database.Utility.Helpers;

internal static class ExceptionHelper
{
    public static void ThrowIfNullOrEmpty(string value, string paramName)
    {
        // Whitespace-only strings are rejected too, and every failure is reported as
        // ArgumentNullException, even when the value is not null.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentNullException(paramName);
        }
    }
    
    public static void ThrowIfDefault(int value, string paramName)
    {
        // Only zero counts as the default; negative values pass.
        if (value == 0)
        {
            throw new ArgumentNullException(paramName);
        }
    }
    
    public static void ThrowSecretNotFound(string secretId)
        => throw new SecretNotFoundException(secretId);
}
