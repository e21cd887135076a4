/*
 * Copies all text left in a reader, one character at a time, into a SecureString, optionally
 * sealing it read-only; the reader itself is not disposed here.
 */
using System.IO;
using System.Security;

namespace LANLADOR.Security.Cryptography.Decryption.Basic
{
    internal static class Extensions
    {
        internal static SecureString? ConvertToSecureString(this StreamReader streamReader)
        {
            // A null reader yields null rather than an exception.
            if (streamReader == null)
            {
                return null;
            }

            var secureString = new SecureString();
            var contents = streamReader.ReadToEnd();
            for (var i = 0; i < contents.Length; i++)
            {
                secureString.AppendChar(contents[i]);
            }

            return secureString;
        }

        internal static SecureString? ConvertToReadOnlySecureString(this StreamReader streamReader)
        {
            var secureString = streamReader.ConvertToSecureString();
            // Sealing after the copy makes any later AppendChar throw.
            secureString?.MakeReadOnly();
            return secureString;
        }
    }
}
