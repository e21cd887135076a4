/*
 * Returns raw random salt bytes of a requested length from the platform cryptographic generator,
 * with an async method that only checks cancellation and then calls the synchronous one.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LANLADOR.Security.Abstractions.Cryptography.Generic;

namespace LANLADOR.Security.Cryptography.Encryption.Basic
{
    public class ByteArraySaltGenerator :
        ISaltGenerator<byte[]>
    {
        public ByteArraySaltGenerator()
        {}
        
        public byte[] Generate(int size)
        {
            return GenerateSalt(size);
        }
        public async Task<byte[]> GenerateAsync(int size, CancellationToken cancellationToken = default)
        {
            // A token cancelled after this check has no effect, since the work then completes
            // synchronously.
            cancellationToken.ThrowIfCancellationRequested();
            return await Task.FromResult(this.Generate(size));
        }
        
        private static byte[] GenerateSalt(int size)
        {
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size), "Salt size should be equal or greater than 1.");
            }
            
            // A new generator is created and disposed on every call, so no generator instance is
            // shared between calls or threads.
            using (var randomNumberGenerator = RandomNumberGenerator.Create())
            {
                var salt = new byte[size];
                randomNumberGenerator.GetBytes(salt);
                return salt;
            }
        }
    }
}
