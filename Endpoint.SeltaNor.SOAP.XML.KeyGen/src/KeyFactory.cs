/*
 * Turns a sequence of plaintext strings into a key file. One StringEncryptor encrypts each string
 * in order, and the results go into an array after two reserved header slots. The header holds a
 * fixed identifier and the encryptor's salt, and the whole array is then written to the path.
 */
using LANLADOR.Security.Cryptography.Encryption.Basic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Endpoint.SeltaNor.SOAP.XML.KeyGen
{
    internal static class KeyFactory
    {

        private const int RESERVED_LINES = 2;

        public static async Task CreateNewKey(IEnumerable<string> decodedContents, string path, CancellationToken cancellationToken = default)
        {
            using (StringEncryptor encryptor = new StringEncryptor())
            {
                var
                    length = decodedContents.Count();

                string[]
                    lines = new string[RESERVED_LINES + length];

                int
                    startIndex = RESERVED_LINES;

                foreach (var line in decodedContents)
                {
                    lines[startIndex++] = await encryptor.EncryptAsync(line, cancellationToken);
                }

                lines[0] = "1982E06E-52C0-4EF8-AE6B-F6923BDA80DC";
                // The salt comes from the same encryptor instance that produced every encrypted
                // line, so both header lines are filled only after the loop.
                lines[1] = encryptor.Salt;

                await System.IO.File.WriteAllLinesAsync(path, lines, cancellationToken);
            }
        }

    }
}
