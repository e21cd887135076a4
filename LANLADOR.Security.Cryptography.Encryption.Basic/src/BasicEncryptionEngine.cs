/*
 * Encrypts a string with a symmetric algorithm whose key is the byte encoding of a master key
 * string, and returns the ciphertext as Base64. The parameterless constructor creates its own AES
 * instance with UTF-8 and disposes it later. The two-argument constructor borrows a caller's
 * algorithm and encoding and never disposes the algorithm. GetMasterKeySize maps the configured
 * encoding to a size, and callers check it before calling Encrypt.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System;

namespace LANLADOR.Security.Cryptography.Encryption.Basic
{
    internal sealed class BasicEncryptionEngine: IDisposable
    {
        private readonly SymmetricAlgorithm _algorithm;
        private readonly Encoding _encoding;

        /// <summary>
        /// True by default and cleared only by the injecting constructor, so Dispose frees the
        /// algorithm only when this engine created it.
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
            _encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
            _algorithm = symmetricAlgorithm ?? throw new ArgumentNullException(nameof(symmetricAlgorithm));
            // The injected algorithm stays owned by the caller; StringEncryptor passes its own
            // Algorithm here and keeps using it after this engine is disposed.
            _disposeAlgorithm = false;
        }

        public const int MASTER_KEY_SIZE_IN_BYTES = 32;

        public string Encrypt(string masterKey, string decodedText)
        {
            if(string.IsNullOrEmpty(masterKey))
            {
                throw new ArgumentNullException(nameof(masterKey));
            }
            // Counts encoded bytes, not characters. With UTF-8, 32 ASCII characters pass, but 32
            // characters that include one two-byte character give 33 bytes and throw.
            if(_encoding.GetByteCount(masterKey) != MASTER_KEY_SIZE_IN_BYTES)
            {
                throw new ArgumentException($"{nameof(masterKey)} must contain {MASTER_KEY_SIZE_IN_BYTES} bytes when encoded to byte array");
            }
            if(string.IsNullOrEmpty(decodedText))
            {
                throw new ArgumentNullException(nameof(decodedText));
            }

            // The key is the master key run through _encoding, and the IV is a newly allocated
            // 16-byte array.
            using(ICryptoTransform encryptor = _algorithm.CreateEncryptor(_encoding.GetBytes(masterKey), new byte[16]))
            {
                using(MemoryStream msEncrypt = new MemoryStream())
                {
                    using(CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {

                        // StreamWriter(Stream) writes UTF-8 without a byte order mark, so the
                        // plaintext is encoded that way whatever _encoding is.
                        using(StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {

                            //Write all data to the stream.
                            swEncrypt.Write(decodedText);
                        }
                        // Runs after the writer's using block, whose disposal closes the
                        // CryptoStream and flushes the final padded block; ToArray still works on
                        // a closed MemoryStream.
                        return System.Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Matches by reference against the static Encoding instances, so an equivalent encoding
        /// built with new UTF8Encoding() is not recognised and gets -1, which StringEncryptor
        /// treats as unsupported.
        /// </summary>
        public int GetMasterKeySize()
        {
            if(ReferenceEquals(_encoding, Encoding.UTF7))
            {
                return 24;
            }
            if(ReferenceEquals(_encoding, Encoding.UTF8))
            {
                return 24;
            }
            if(ReferenceEquals(_encoding, Encoding.UTF32))
            {
                return 4;
            }
            return -1;
        }

        /// <summary>
        /// Runs at most once; later calls see _disposedValue and do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if(!_disposedValue)
            {
                if(disposing)
                {
                    if(_disposeAlgorithm)
                    {
                        _algorithm?.Dispose();
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
