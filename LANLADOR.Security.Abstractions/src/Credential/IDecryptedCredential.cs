/*
 * Internal contract for a credential that exposes its secret as a string.
 */
namespace LANLADOR.Security.Abstractions.Credential;

internal interface IDecryptedCredential
{
    string GetSecret();
}
