/*
 * Declares a credential contract whose only member returns its token string.
 */
namespace LANLADOR.Security.Abstractions.Credential;

public interface ICredential
{
    string GetToken();
}
