/*
 * Supplies SFTP login credentials by first asking an async secret manager for a username and
 * password under two fixed key names. If both come back non-empty they are returned as is. If
 * either is missing or the lookup throws, the credentials come from a key file whose path is set
 * in configuration. That file's first two lines are decrypted, using the file's hash as salt, into
 * the username and password. Disposing the provider disposes its decryptor.
 */
using System.Security;

using Microsoft.Extensions.Logging;

using Claims.SeltaNor.SFTP.Configuration;
using Claims.SeltaNor.SFTP.Model;


using LANLADOR.Path;
using LANLADOR.Security.Abstractions.Extensions;
using LANLADOR.Security.Cryptography.Decryption.Basic;
using LANLADOR.Security.Cryptography.Key;
using LANLADOR.Security.SecretManagement.Abstractions;

namespace Claims.SeltaNor.SFTP.Services
{
    /// <summary>
    /// Provider for SFTP credential reading .pk file.
    /// </summary>
    internal sealed class PkFileSftpCredentialsProvider : ISftpCredentialsProvider, IDisposable
    {
        private readonly IConfigurator _configurator;
        private readonly StringDecryptor _decryptor;
        private readonly ISecretManagerAsync _secretManager;
        private const string SFTP_CRED_USERNAME_KEY_NAME = "DXC_SFTP_CRED_USERNAME_KEY";
        private const string SFTP_CRED_PASSWORD_KEY_NAME = "DXC_SFTP_CRED_PASSWORD_KEY";

        public PkFileSftpCredentialsProvider(IConfigurator configurator, StringDecryptor decryptor, ISecretManagerAsync secretManager)
        {
            _configurator = configurator;
            _decryptor = decryptor;
            _secretManager = secretManager;
        }

        /// <inheritdoc/>
        public async Task<SftpCredentials> GetSftpCredentialsAsync(CancellationToken cancellationToken = default)
        {
            // First try to get credentials from the secret manager
            try
            {
                // The two lookups run one after the other; any exception from either, cancellation
                // included, is swallowed by the catch below.
                string? username = await _secretManager.GetSecretAsync(SFTP_CRED_USERNAME_KEY_NAME, cancellationToken);
                string? password = await _secretManager.GetSecretAsync(SFTP_CRED_PASSWORD_KEY_NAME, cancellationToken);
                
                // Both values must be present: a username with no password still sends the call to
                // the key file.
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {

                    return new SftpCredentials
                    {
                        Username = username,
                        Password = password
                    };
                }
            }
            catch
            {
                // Fall through to .pk file method
            }

            // Fall back to .pk file method
            return await GetSftpCredentialsFromPkFileAsync(cancellationToken);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Only the decryptor is disposed here; the secret manager and configurator are left
            // alone.
            _decryptor?.Dispose();
        }

        /// <summary>
        /// Reads the SFTP credentials from the .pk file.
        /// </summary>
        private async Task<SftpCredentials> GetSftpCredentialsFromPkFileAsync(CancellationToken cancellationToken)
        {
            var sftpCredentialsOptions = _configurator.Configuration.SftpOptions.SftpCredentials;

            string keyFilePath = Utils.FormatPath(sftpCredentialsOptions.KeyFile);
            if (string.IsNullOrEmpty(keyFilePath))
            {
                // An empty path is reported as a NullReferenceException rather than an argument
                // error.
                throw new NullReferenceException("The key file path cannot be null.");
            }

            if (!File.Exists(keyFilePath))
            {
                throw new FileNotFoundException($"Key \"{keyFilePath}\" was not found.");
            }

            var keyFile = new TextKeyFile();
            await keyFile.LoadAsync(keyFilePath, 1024, cancellationToken);

            var keyLines = keyFile.GetContent() ?? throw new NullReferenceException("Could not load key file contents.");
            // Materialized once so the length check and both indexed reads use the same lines.
            string[] keyContentsArr = keyLines.ToArray();

            // Lines after the second are ignored; fewer than two throw.
            if (keyContentsArr.Length < 2)
            {
                throw new IndexOutOfRangeException("Key has an unexpected length. Could not find username and password.");
            }

            // The salt must be set before either decryption. It overwrites any salt left on the
            // decryptor by an earlier call.
            _decryptor.Salt = keyFile.GetHash();
            using SecureString username = await _decryptor.DecryptAsync(keyContentsArr[0], cancellationToken);
            using SecureString password = await _decryptor.DecryptAsync(keyContentsArr[1], cancellationToken);

            // The secure strings are disposed when the method returns, after their text has been
            // copied into plain strings.
            return new SftpCredentials
            {
                Username = username.ToPlainText(),
                Password = password.ToPlainText(),
            };
        }
    }
}
