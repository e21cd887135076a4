/*
 * Draws a requested number of random bytes from the platform cryptographic generator and returns
 * them as Base64 text; the async method runs the same synchronous path.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LANLADOR.Security.Abstractions.Cryptography.Generic;

namespace LANLADOR.Security.Cryptography.Encryption.Basic
{
    public class B64StringSaltGenerator :
        ISaltGenerator<string>
    {
        public B64StringSaltGenerator()
        {}
        
        public string Generate(int size)
        {
            // Base64 gives 4 characters per 3 bytes, rounded up, so size 16 yields 24 characters.
            return Convert.ToBase64String(GenerateSalt(size));
        }
        public async Task<string> GenerateAsync(int size, CancellationToken cancellationToken = default)
        {
            // Cancellation is checked once, before the synchronous generation runs.
            cancellationToken.ThrowIfCancellationRequested();
            return await Task.FromResult(this.Generate(size));
        }
        
        private static byte[] GenerateSalt(int size)
        {
            // Zero or negative sizes fail before a generator is created.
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
