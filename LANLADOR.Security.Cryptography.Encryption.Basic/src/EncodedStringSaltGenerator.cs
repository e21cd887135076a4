/*
 * Generates random bytes from the platform cryptographic generator and decodes them to a string
 * with a settable Encoding, UTF-8 unless changed; the async method wraps the synchronous result.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LANLADOR.Security.Abstractions.Cryptography.Generic;

namespace LANLADOR.Security.Cryptography.Encryption.Basic
{
    public class EncodedStringSaltGenerator :
        ISaltGenerator<string>
    {
        /// <summary>
        /// Read on every Generate call, so changing it affects only salts generated afterwards.
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        
        public EncodedStringSaltGenerator()
        {}
        
        public string Generate(int size)
        {
            // size counts random bytes before decoding, so the length of the returned string
            // depends on the chosen encoding.
            return Encoding.GetString(GenerateSalt(size));
        }
        public async Task<string> GenerateAsync(int size, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return await Task.FromResult(this.Generate(size));
        }
        
        private static byte[] GenerateSalt(int size)
        {
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size), "Salt size should be equal or greater than 1.");
            }
            
            using (var randomNumberGenerator = RandomNumberGenerator.Create())
            {
                var salt = new byte[size];
                randomNumberGenerator.GetBytes(salt);
                return salt;
            }
        }
    }
}
