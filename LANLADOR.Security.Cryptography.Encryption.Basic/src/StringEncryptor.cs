/*
 * Encrypts strings symmetrically by handing Algorithm, Encoding and Salt to BasicEncryptionEngine,
 * using Salt as the master key. Each call wraps the current Algorithm in a new engine that borrows
 * it, so the engine's disposal leaves Algorithm usable. When Salt is blank, it is generated with
 * the length GetMasterKeySize gives for the encoding and then reused for every later call. The
 * instance owns Algorithm and disposes it on replacement or on Dispose.
 */
using LANLADOR.Security.Abstractions.Cryptography;
using LANLADOR.Security.Abstractions.Cryptography.Generic;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Cryptography.Encryption.Basic
{
    public class StringEncryptor : IEncryptor<string, string>
    {
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        private bool _disposedValue;


        private readonly B64StringSaltGenerator _saltGenerator = new B64StringSaltGenerator();
        /// <summary>
        /// Owned here: the setter and Dispose both dispose it.
        /// </summary>
        private SymmetricAlgorithm _algorithm = Aes.Create();

        public SymmetricAlgorithm Algorithm
        {
            get => _algorithm;
            set
            {
                OnSymmetricAlgorithmChanging();
                _algorithm = value;
            }
        }

        /// <summary>
        /// Serves as the encryption key, so anyone who needs to decrypt must keep it. Once set,
        /// every ciphertext from this instance uses it.
        /// </summary>
        public string Salt { get; set; }

        /// <summary>
        /// KeySize is in bits. AES's default 256 bits gives 32.
        /// </summary>
        public int GetMaxEncryptionSize()
        {
            if(Algorithm is null)
            {
                throw new NullReferenceException("Select an Algorithm first. It cannot be null.");
            }
            return Algorithm.KeySize / 8;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public string Encrypt(string decodedData)
        {
            if(_disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            // Whitespace-only text is rejected the same way as null or empty text.
            if(string.IsNullOrEmpty(decodedData) || string.IsNullOrWhiteSpace(decodedData))
            {
                throw new ArgumentNullException(nameof(decodedData));
            }
            if(Algorithm is null)
            {
                throw new NullReferenceException($"{nameof(Algorithm)} cannot be null. Please set an appropriate {nameof(Algorithm)} for encryption.");
            }
            if(Encoding is null)
            {
                throw new NullReferenceException($"{nameof(Encoding)} cannot be null. Please set an appropriate {nameof(Encoding)} for encryption.");
            }

            // The two-argument constructor makes the engine borrow Algorithm, so disposing the
            // engine at the end of this block does not dispose Algorithm.
            using(var masterKeyEngine = new BasicEncryptionEngine(Encoding, Algorithm))
            {
                // Returns -1 for any encoding other than the static UTF7, UTF8 and UTF32
                // instances.
                int maxMasterKeySize = masterKeyEngine.GetMasterKeySize();
                if(maxMasterKeySize < 0)
                {
                    throw new InvalidOperationException("The selected encoding is not supported.");
                }
                if(string.IsNullOrEmpty(Salt) || string.IsNullOrWhiteSpace(Salt))
                {
                    // The generator receives the size from GetMasterKeySize as its argument.
                    Salt = _saltGenerator.Generate(maxMasterKeySize);
                }

                // The engine throws ArgumentException unless Salt encodes to exactly
                // MASTER_KEY_SIZE_IN_BYTES bytes, so a caller-supplied Salt must meet that length.
                return masterKeyEngine.Encrypt(Salt, decodedData);
            }
        }

        /// <summary>
        /// Only strings are accepted. A null argument reaches the throw, where GetType raises
        /// NullReferenceException.
        /// </summary>
        public object Encrypt(object decodedData)
        {
            if(decodedData is string safeData)
            {
                return Encrypt(safeData);
            }
            throw new InvalidOperationException($"A decoded data of type '{decodedData.GetType()}' is not supported");
        }

        /// <summary>
        /// Matches Encrypt except that salt generation is awaited and uses the token. The
        /// encryption itself runs synchronously.
        /// </summary>
        public async Task<string> EncryptAsync(string decodedData, CancellationToken cancellationToken = default)
        {
            if(_disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if(string.IsNullOrEmpty(decodedData) || string.IsNullOrWhiteSpace(decodedData))
            {
                throw new ArgumentNullException(nameof(decodedData));
            }
            if(Algorithm is null)
            {
                throw new NullReferenceException($"{nameof(Algorithm)} cannot be null. Please set an appropriate {nameof(Algorithm)} for encryption.");
            }
            if(Encoding is null)
            {
                throw new NullReferenceException($"{nameof(Encoding)} cannot be null. Please set an appropriate {nameof(Encoding)} for encryption.");
            }

            using(var masterKeyEngine = new BasicEncryptionEngine(Encoding, Algorithm))
            {
                int maxMasterKeySize = masterKeyEngine.GetMasterKeySize();
                if(maxMasterKeySize < 0)
                {
                    throw new InvalidOperationException("The selected encoding is not supported.");
                }
                if(string.IsNullOrEmpty(Salt) || string.IsNullOrWhiteSpace(Salt))
                {
                    Salt = await _saltGenerator.GenerateAsync(maxMasterKeySize, cancellationToken);
                }

                return masterKeyEngine.Encrypt(Salt, decodedData);
            }
        }

        public async Task<object> EncryptAsync(object decodedData, CancellationToken cancellationToken = default)
        {
            if(decodedData is string safeData)
            {
                return await EncryptAsync(safeData, cancellationToken);
            }

            throw new InvalidOperationException($"A decoded data of type '{decodedData.GetType()}' is not supported");
        }

        /// <summary>
        /// After this runs, the encrypt methods throw ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!_disposedValue)
            {
                if(disposing)
                {
                    Algorithm?.Dispose();
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Disposes the current algorithm before the setter replaces it, so a caller must not reuse
        /// the replaced instance.
        /// </summary>
        private void OnSymmetricAlgorithmChanging()
        {
            _algorithm?.Dispose();
        }
    }
}
