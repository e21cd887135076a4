using System;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LANLADOR.Security.Abstractions.Cryptography;
using LANLADOR.Security.Abstractions.Cryptography.Generic;

namespace LANLADOR.Security.Cryptography.Decryption.Basic
{
    /// <summary>
    ///     Decrypts encrypted strings as <see cref="SecureString"/> using the algorithm defined in <see cref="Algorithm"/>
    /// </summary>
    [CryptographyEntityCompatibility("1982E06E-52C0-4EF8-AE6B-F6923BDA80DC")]
    public class StringDecryptor : IDecryptor<SecureString, string>
    {
        private bool _disposedValue;
        private SymmetricAlgorithm? _algorithm = Aes.Create();

        /// <summary>
        ///     The <see cref="System.Text.Encoding"/> to be used to decrypt data
        /// </summary>
        public System.Text.Encoding Encoding { get; set; } = System.Text.Encoding.UTF8;

        /// <summary>
        ///     Initializes a new instance of <see cref="StringDecryptor"/>
        /// </summary>
        public StringDecryptor()
        {
        }

        /// <summary>
        ///     The symmetric encryption algorithm the <see cref="StringDecryptor"/> uses. Defaults to AES.Create()
        /// </summary>
        /// <remarks>
        ///     If you are using a custom implementation of <see cref="SymmetricAlgorithm"/>, please make sure that "Salt" property is appropriately and securely set. See <see cref="Salt"/> for more details.
        /// </remarks>
        public SymmetricAlgorithm? Algorithm
        {
            get => _algorithm;
            set
            {
                OnSymmetricAlgorithmChanging();
                _algorithm = value;
            }
        }

        /// <summary>
        ///     Secures the decryption of strings encrypted with a <see cref="SymmetricAlgorithm"/>
        /// </summary>
        /// <remarks>
        ///     This property secures both the encryption and decryption of strings. 
        ///     
        ///     Salt must have a secure constant value of exactly 32 bytes in length when encoded to byte array with the Encoding set in <see cref="Encoding"/>
        ///     
        ///     If Salt fails to meet any or all the above defined requirements, an exception is thrown when <see cref="Decrypt(string)"/> or <see cref="DecryptAsync(string, CancellationToken)"/> is invoked.
        ///     
        ///     The decryption of your data is never compatible when Salt is changed.
        /// </remarks>
        public string? Salt { get; set; }

        /// <summary>
        ///     Decrypts the given encoded data and converts it to a <see cref="SecureString"/>
        /// </summary>
        /// <param name="encodedData">The encrypted string to be decrypted</param>
        /// <returns>
        ///     The decrypted <see cref="SecureString"/> from the encrypted form, encodedData
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     Occurs when <paramref name="encodedData"/> is null
        /// </exception>
        /// <exception cref="NullReferenceException">
        ///     Occurs when <see cref="Algorithm"/> is null
        /// </exception>
        /// <exception cref="InvalidOperationException">
        ///     Occurs when <see cref="Salt"/> fails to meet any or all documented requirements
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        ///     Occurs when this instance of <see cref="StringDecryptor"/> has been disposed
        /// </exception>
        public SecureString Decrypt(string encodedData)
        {
            if (_disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (string.IsNullOrEmpty(encodedData) || string.IsNullOrWhiteSpace(encodedData))
            {
                throw new ArgumentNullException(nameof(encodedData));
            }

            if (Algorithm == null)
            {
                throw new NullReferenceException("Algorithm cannot be null. Please set an appropriate Algorithm for encryption.");
            }

            if (string.IsNullOrEmpty(Salt) || string.IsNullOrWhiteSpace(Salt))
            {
                throw new InvalidOperationException("Ensure salt is not null. Salt is required to decrypt strings with StringDecryptor.");
            }

            using var engine = new BasicEncryptionEngine(Encoding, Algorithm);
            using var reader = engine.DecryptFrom(Salt, encodedData);

            return reader.ConvertToReadOnlySecureString()!;
        }

        /// <inheritdoc/>
        /// <exception cref="InvalidOperationException">
        ///     Occurs when a given encoded data type cannot be decrypted
        /// </exception>
        public object Decrypt(object encodedData)
        {
            if (encodedData is string encryptedString)
            {
                return Decrypt(encryptedString);
            }

            throw new InvalidOperationException($"An encoded data of type '{encodedData.GetType()}' is not supported");
        }

        /// <summary>
        ///     Asynchronously decrypts the given encoded data and converts it to a <see cref="SecureString"/>
        /// </summary>
        /// <param name="encodedData">The encrypted string to be decrypted</param>
        /// <param name="cancellationToken">
        ///     A cancellation token to trigger a cancel operation
        /// </param>
        /// <returns>
        ///     A decryption task containing the decrypted <see cref="SecureString"/> from the encrypted form, encodedData
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     Occurs when <paramref name="encodedData"/> is null
        /// </exception>
        /// <exception cref="NullReferenceException">
        ///     Occurs when <see cref="Algorithm"/> is null
        /// </exception>
        /// <exception cref="InvalidOperationException">
        ///     Occurs when <see cref="Salt"/> fails to meet any or all documented requirements
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        ///     Occurs when this instance of <see cref="StringDecryptor"/> has been disposed
        /// </exception>
        /// <exception cref="OperationCanceledException">
        ///     Occurs when cancel is triggered using <paramref name="cancellationToken"/>
        /// </exception>
        public async Task<SecureString> DecryptAsync(string encodedData, CancellationToken cancellationToken = default)
        {
            if (_disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (string.IsNullOrEmpty(encodedData) || string.IsNullOrWhiteSpace(encodedData))
            {
                throw new ArgumentNullException(nameof(encodedData));
            }

            if (Algorithm == null)
            {
                throw new NullReferenceException("Algorithm cannot be null. Please set an appropriate Algorithm for encryption.");
            }

            if (string.IsNullOrEmpty(Salt) || string.IsNullOrWhiteSpace(Salt))
            {
                throw new InvalidOperationException("Ensure salt is not null. Salt is required to decrypt strings with StringDecryptor.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            using var engine = new BasicEncryptionEngine(Encoding, Algorithm);
            using var reader = engine.DecryptFrom(Salt, encodedData);

            return await Task.FromResult(reader.ConvertToReadOnlySecureString()!);
        }

        /// <inheritdoc/>
        /// <exception cref="InvalidOperationException">
        ///     Occurs when a given encoded data type cannot be decrypted
        /// </exception>
        public async Task<object> DecryptAsync(object encodedData, CancellationToken cancellationToken = default)
        {
            if (encodedData is string encryptedString)
            {
                return await DecryptAsync(encryptedString, cancellationToken);
            }

            throw new InvalidOperationException($"An encoded data of type '{encodedData.GetType()}' is not supported");
        }

        /// <summary>
        ///     Disposes the underlying <see cref="SymmetricAlgorithm"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc cref="Dispose()"/>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _algorithm?.Dispose();
                    _algorithm = null;
                }

                _disposedValue = true;
            }
        }

        private void OnSymmetricAlgorithmChanging()
        {
            _algorithm?.Dispose();
        }
    }
}
