/*
 * Untyped encryption contract that works on object values, either synchronously or as a
 * cancellable task.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Cryptography;

public interface IEncryptor : ICryptographyEntity
{
    object Encrypt(object decodedData);

    Task<object> EncryptAsync(object decodedData, CancellationToken cancellationToken = default);
}
