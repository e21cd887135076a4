/*
 * Turns a string into a salted, optionally peppered hash that is repeated Iterations times, with
 * Base64 output from each round. If Salt is blank, the first Encrypt or EncryptAsync generates one
 * and stores it on the instance, so later calls and Validate reuse it. Validate and ValidateAsync
 * do not generate a salt: they recompute the hash with the stored Salt and compare it to the given
 * value. The sync and async paths differ only in how the salt is generated. The instance owns
 * HashAlgorithm: replacing it or disposing the encryptor disposes the current instance.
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
    [CryptographyEntityCompatibility("1982E06E-52C0-4EF8-AE6B-F6923BDA80DC")]
    public class OneWayStringEncryptor : IOneWayEncryptor<string, string>
    {
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        /// <summary>
        /// Must be at least 1. Each round hashes the previous round's Base64 text, not its raw
        /// bytes.
        /// </summary>
        public int Iterations { get; set; } = 1;
        /// <summary>
        /// Passed unchanged to the salt generator, which decides what the number measures.
        /// </summary>
        public int SaltSize { get; set; } = 64;
        private bool _disposedValue;

        private readonly B64StringSaltGenerator _saltGenerator = new B64StringSaltGenerator();
        /// <summary>
        /// Owned by this instance: the setter disposes the old value, and Dispose disposes the
        /// current one.
        /// </summary>
        private HashAlgorithm _algorithm = SHA512.Create();

        public HashAlgorithm HashAlgorithm
        {
            get => _algorithm;
            // The old algorithm is disposed before the new one is stored, so the caller must not
            // keep using the replaced instance. Assigning the current instance again leaves a
            // disposed algorithm in place.
            set
            {
                OnHashAlgorithmChanging();
                _algorithm = value;
            }
        }

        /// <summary>
        /// Appended after Salt when not empty. Null and empty both mean no pepper, but a
        /// whitespace-only pepper is still appended.
        /// </summary>
        public string Pepper { get; set; }
        /// <summary>
        /// Set by the caller or filled on the first encryption. Checking a stored hash needs the
        /// same Salt value that produced it, so it must be kept with the hash.
        /// </summary>
        public string Salt { get; set; }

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
            // IsNullOrWhiteSpace already covers null and empty. Whitespace-only input also throws
            // ArgumentNullException.
            if(string.IsNullOrEmpty(decodedData) || string.IsNullOrWhiteSpace(decodedData))
            {
                throw new ArgumentNullException(nameof(decodedData));
            }
            if(Iterations <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(Iterations), "The number of encryption iterations should be equal or greater than 1.");
            }
            if(HashAlgorithm is null)
            {
                throw new NullReferenceException($"{nameof(HashAlgorithm)} cannot be null. Please set an appropriate {nameof(HashAlgorithm)} for encryption.");
            }
            if(Encoding is null)
            {
                throw new NullReferenceException($"{nameof(Encoding)} cannot be null. Please set an appropriate {nameof(Encoding)} for encryption.");
            }

            // A salt is generated only when none is set, and it is kept afterwards. Every later
            // hash from this instance uses the same salt until a caller changes Salt.
            if(string.IsNullOrEmpty(Salt) || string.IsNullOrWhiteSpace(Salt))
            {
                Salt = _saltGenerator.Generate(SaltSize);
            }
            string hash = decodedData;
            // Example with Iterations = 2 and SHA512: round one hashes input + Salt to 64 bytes,
            // which is 88 Base64 characters. Round two hashes those 88 characters + Salt, and its
            // Base64 text is returned.
            for(int i = 0; i < Iterations; i++)
            {
                byte[] hashBytes;
                if(string.IsNullOrEmpty(Pepper))
                {
                    hashBytes = HashAlgorithm.ComputeHash(Encoding.GetBytes(hash + Salt));
                }
                else
                {
                    hashBytes = HashAlgorithm.ComputeHash(Encoding.GetBytes(hash + Salt + Pepper));
                }
                hash = Convert.ToBase64String(hashBytes);
            }

            return hash;
        }

        /// <summary>
        /// Only strings are accepted. A null argument falls through to the throw, where calling
        /// GetType on null raises NullReferenceException.
        /// </summary>
        public object Encrypt(object decodedData)
        {
            if(decodedData is string safeData)
            {
                return Encrypt(safeData);
            }
            throw new InvalidOperationException($"An unsafe data of type '{decodedData.GetType()}' is not supported");
        }

        /// <summary>
        /// Only salt generation is awaited and uses the token. The hashing loop runs synchronously
        /// and does not check cancellation.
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
            if(Iterations <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(Iterations), "The number of encryption iterations should be equal or greater than 1.");
            }
            if(HashAlgorithm is null)
            {
                throw new NullReferenceException($"{nameof(HashAlgorithm)} cannot be null. Please set an appropriate {nameof(HashAlgorithm)} for encryption.");
            }
            if(Encoding is null)
            {
                throw new NullReferenceException($"{nameof(Encoding)} cannot be null. Please set an appropriate {nameof(Encoding)} for encryption.");
            }

            if(string.IsNullOrEmpty(Salt) || string.IsNullOrWhiteSpace(Salt))
            {
                Salt = await _saltGenerator.GenerateAsync(SaltSize, cancellationToken);
            }
            string hash = decodedData;
            for(int i = 0; i < Iterations; i++)
            {
                byte[] hashBytes;
                if(string.IsNullOrEmpty(Pepper))
                {
                    hashBytes = HashAlgorithm.ComputeHash(Encoding.GetBytes(hash + Salt));
                }
                else
                {
                    hashBytes = HashAlgorithm.ComputeHash(Encoding.GetBytes(hash + Salt + Pepper));
                }
                hash = Convert.ToBase64String(hashBytes);
            }

            return hash;
        }

        public async Task<object> EncryptAsync(object decodedData, CancellationToken cancellationToken = default)
        {
            if(decodedData is string safeData)
            {
                return await EncryptAsync(safeData, cancellationToken);
            }

            throw new InvalidOperationException($"An unsafe data of type '{decodedData.GetType()}' is not supported");
        }

        /// <summary>
        /// Returns nothing on a match and throws EncryptionValidationException on a mismatch. The
        /// HashAlgorithm and Encoding null checks happen inside Encrypt.
        /// </summary>
        public void Validate(string decodedData, string encodedData)
        {
            if(_disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if(string.IsNullOrEmpty(encodedData) || string.IsNullOrWhiteSpace(encodedData))
            {
                throw new ArgumentNullException(nameof(encodedData));
            }
            if(string.IsNullOrEmpty(decodedData) || string.IsNullOrWhiteSpace(decodedData))
            {
                throw new ArgumentNullException(nameof(decodedData));
            }
            if(Iterations <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(Iterations), "The number of encryption iterations should be equal or greater than 1.");
            }
            // A salt is required here rather than generated, because a new salt could never
            // reproduce encodedData.
            if(string.IsNullOrEmpty(Salt) || string.IsNullOrWhiteSpace(Salt))
            {
                throw new NullReferenceException($"{nameof(Salt)} cannot be null. Please set an appropriate {nameof(Salt)} for encryption.");
            }

            // String.Equals(string) is an ordinal, case-sensitive comparison, so Base64 text that
            // differs only in case fails.
            if(!Encrypt(decodedData).Equals(encodedData))
            {
                throw new EncryptionValidationException("The supplied encrypted data does not match the original data.");
            }
        }

        public async Task ValidateAsync(string decodedData, string encodedData, CancellationToken cancellationToken = default)
        {
            if(_disposedValue)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if(string.IsNullOrEmpty(encodedData) || string.IsNullOrWhiteSpace(encodedData))
            {
                throw new ArgumentNullException(nameof(encodedData));
            }
            if(string.IsNullOrEmpty(decodedData) || string.IsNullOrWhiteSpace(decodedData))
            {
                throw new ArgumentNullException(nameof(decodedData));
            }
            if(Iterations <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(Iterations), "The number of encryption iterations should be equal or greater than 1.");
            }
            if(string.IsNullOrEmpty(Salt) || string.IsNullOrWhiteSpace(Salt))
            {
                throw new NullReferenceException($"{nameof(Salt)} cannot be null. Please set an appropriate {nameof(Salt)} for encryption.");
            }

            // Salt is already set, so EncryptAsync skips generation and hashes with the stored
            // salt.
            string encryptedData = await EncryptAsync(decodedData, cancellationToken);
            if(!encryptedData.Equals(encodedData))
            {
                throw new EncryptionValidationException("The supplied encrypted data does not match the original data.");
            }
        }

        /// <summary>
        /// After this runs, every public encrypt and validate method throws
        /// ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!_disposedValue)
            {
                if(disposing)
                {
                    HashAlgorithm?.Dispose();
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Disposes the current algorithm just before the setter replaces it.
        /// </summary>
        private void OnHashAlgorithmChanging()
        {
            _algorithm?.Dispose();
        }
    }
}
