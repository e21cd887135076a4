using Endpoint.SeltaNor.SOAP.GEN.KeyGen.Verbs;
using LANLADOR.Security.Cryptography.Encryption.Basic;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Endpoint.SeltaNor.SOAP.GEN.KeyGen
{
    /// <summary>
    /// This class provides utility methods for creating new keys.
    /// </summary>
    internal static class KeyFactory
    {
        /// <summary>
        /// This method creates a new key file.
        /// </summary>
        /// <param name="decodedContents">The decoded contents of the file</param>
        /// <param name="path">The new file path</param>
        /// <param name="cancellationToken">An optional cancellation token</param>
        public static async Task CreateNewKey(IEnumerable<string> decodedContents,
                                              string path,
                                              CancellationToken cancellationToken = default)
        {
            using StringEncryptor encryptor = new StringEncryptor();
            // Two header slots precede the encrypted values, so with a service id and password the
            // file has four lines.
            var lines = new string[2 + decodedContents.Count()]; //The size of the decodedContents + the guid + the salt
            int startIndex = 2;

            foreach (string content in decodedContents)
            {
                // Values are written in input order from index 2, so a reader must expect the
                // service id first and the password second.
                lines[startIndex++] = await encryptor.EncryptAsync(content, cancellationToken);
            }

            // Fixed format marker on the first line, identifying the file layout to the reading
            // plugin.
            lines[0] = "1982E06E-52C0-4EF8-AE6B-F6923BDA80DC";
            // The salt is read after every encryption so that it matches the one used for all
            // values in the file.
            lines[1] = encryptor.Salt;
            await File.WriteAllLinesAsync(path, lines, cancellationToken); //Writes all the encrypted file
        }
    }
}
