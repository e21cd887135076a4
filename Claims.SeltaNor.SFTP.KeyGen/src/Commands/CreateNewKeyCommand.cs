/*
 * Turns a parsed CreateNewKey verb into a four-line key file. It normalizes and checks the target
 * path, then requires a non-blank path, username and password. It encrypts the username and
 * password with the injected StringEncryptor. Finally it writes a constant header line, the
 * encryptor's salt and then the two ciphertexts.
 */
using LANLADOR.Security.Cryptography.Encryption.Basic;

using Claims.SeltaNor.SFTP.KeyGen.Verbs;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Claims.SeltaNor.SFTP.KeyGen.Commands
{
    sealed internal class CreateNewKeyCommand : ICommand<IVerb>
    {
        private readonly StringEncryptor _encryptor;

        public CreateNewKeyCommand(StringEncryptor encryptor)
        {
            _encryptor = encryptor;
        }

        public async Task ExecuteAsync(IVerb verb, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(verb);
            // Only CreateNewKey is handled; any other IVerb is rejected, even though the interface
            // signature accepts it.
            if (verb is not CreateNewKey createNewKey)
            {
                throw new ArgumentException("The specified verb is not supported", nameof(verb));
            }
            string formattedPath = LANLADOR.Path.Utils.FormatPath(createNewKey.FilePath);
            // A path that names an existing directory is refused before anything is encrypted or
            // written.
            if (Directory.Exists(formattedPath))
            {
                throw new ArgumentException("The specified path is a directory. Please provide a valid file path.");
            }
            createNewKey.FilePath = formattedPath;
            ArgumentException.ThrowIfNullOrWhiteSpace(createNewKey.FilePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(createNewKey.Username);
            ArgumentException.ThrowIfNullOrWhiteSpace(createNewKey.Password);
            // The ciphertexts fill the slots after the two header lines: with two items the array
            // has four entries, and encryption writes indices 2 and 3.
            string[] items = { createNewKey.Username, createNewKey.Password };
            const int headerLinesCount = 2;
            string[] lines = new string[headerLinesCount + items.Length];
            int index = headerLinesCount;
            using (_encryptor)
            {
                foreach (string item in items)
                {
                    lines[index++] = await _encryptor.EncryptAsync(item, cancellationToken);
                }
            }
            lines[0] = "1982E06E-52C0-4EF8-AE6B-F6923BDA80DC";
            lines[1] = _encryptor.Salt;
            await File.WriteAllLinesAsync(createNewKey.FilePath, lines, cancellationToken);
        }
    }
}
