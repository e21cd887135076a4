/*
 * Turns Base64 ciphertext into a text reader that decrypts lazily. The master key's encoded bytes
 * are the symmetric key, and the Base64-decoded bytes feed a CryptoStream wrapped in a
 * StreamReader. Decryption and padding errors surface only as the returned reader is read, not
 * when DecryptFrom returns.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LANLADOR.Security.Cryptography.Decryption.Basic
{
    internal sealed class BasicEncryptionEngine : IDisposable
    {
        public const int MASTER_KEY_SIZE_IN_BYTES = 32;

        private readonly Encoding _encoding;
        private readonly SymmetricAlgorithm _algorithm;
        /// <summary>
        /// True only for the parameterless constructor, which creates its own algorithm; with an
        /// injected algorithm the caller keeps ownership and Dispose leaves it alone.
        /// </summary>
        private readonly bool _disposeAlgorithm = true;
        private bool _disposedValue;

        public BasicEncryptionEngine()
        {
            _encoding = Encoding.UTF8;
            _algorithm = Aes.Create();
        }

        public BasicEncryptionEngine(Encoding encoding, SymmetricAlgorithm symmetricAlgorithm)
        {
            _encoding = encoding;
            _algorithm = symmetricAlgorithm;
            _disposeAlgorithm = false;
        }

        public StreamReader DecryptFrom(string masterKey, string encodedText)
        {
            if (string.IsNullOrEmpty(masterKey))
            {
                throw new ArgumentNullException(nameof(masterKey));
            }

            if (string.IsNullOrEmpty(encodedText))
            {
                throw new ArgumentNullException(nameof(encodedText));
            }

            // Counts encoded bytes, not characters: with UTF-8, 32 ASCII characters pass, while 31
            // ASCII characters plus 'é' give 33 bytes and throw.
            if (_encoding.GetByteCount(masterKey) != MASTER_KEY_SIZE_IN_BYTES)
            {
                throw new ArgumentException($"{nameof(masterKey)} must contain {MASTER_KEY_SIZE_IN_BYTES} bytes when encoded to byte array");
            }

            ICryptoTransform? decryptor = null;
            MemoryStream? inputStream = null;
            CryptoStream? cryptoStream = null;

            try
            {
                decryptor = _algorithm.CreateDecryptor(_encoding.GetBytes(masterKey), new byte[16]);
                inputStream = new MemoryStream(Convert.FromBase64String(encodedText));
                cryptoStream = new CryptoStream(inputStream, decryptor, CryptoStreamMode.Read);

                return new StreamReader(cryptoStream, _encoding);
            }
            catch
            {
                // Malformed Base64 or a key size the algorithm rejects lands here: whatever was
                // already built is released, innermost wrapper first, and the exception is
                // rethrown. On success the caller owns the whole chain through the returned
                // reader.
                cryptoStream?.Dispose();
                inputStream?.Dispose();
                decryptor?.Dispose();
                throw;
            }
        }

        public int GetMasterKeySize()
        {
            if (ReferenceEquals(_encoding, Encoding.UTF7))
            {
                return 24;
            }

            if (ReferenceEquals(_encoding, Encoding.UTF8))
            {
                return 24;
            }

            if (ReferenceEquals(_encoding, Encoding.UTF32))
            {
                return 4;
            }

            return -1;
        }

        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // The _disposedValue guard makes repeated calls do nothing.
                if (disposing && _disposeAlgorithm)
                {
                    _algorithm?.Dispose();
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
