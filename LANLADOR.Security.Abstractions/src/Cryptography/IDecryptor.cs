/*
 * Untyped decryption contract that works on object values, either synchronously or as a
 * cancellable task.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Cryptography;

public interface IDecryptor : ICryptographyEntity
{
    object Decrypt(object encodedData);

    Task<object> DecryptAsync(object encodedData, CancellationToken cancellationToken = default);
}
