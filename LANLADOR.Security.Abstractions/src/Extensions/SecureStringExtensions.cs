/*
 * Converts between SecureString and a plain string; a null value yields null in either direction,
 * and an empty string also yields null.
 */
using System.Net;
using System.Security;

namespace LANLADOR.Security.Abstractions.Extensions;

public static class SecureStringExtensions
{
    public static string? ToPlainText(this SecureString secureString)
    {
        if (secureString != null)
        {
            // NetworkCredential's Password property returns the secure string's contents as an
            // ordinary managed string.
            return new NetworkCredential(string.Empty, secureString).Password;
        }

        return null;
    }

    public static SecureString? ToSecureString(this string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return null;
        }

        SecureString secureString = new SecureString();
        foreach (char c in plainText)
        {
            secureString.AppendChar(c);
        }

        // Locking the instance here stops callers from appending to or changing it later.
        secureString.MakeReadOnly();

        return secureString;
    }
}
