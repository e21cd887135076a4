/*
 * Untyped encryptor that adds a string-based check of decoded data against encoded data, either
 * synchronously or asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Cryptography;

public interface IOneWayEncryptor : IEncryptor
{
    void Validate(string decodedData, string encodedData);

    Task ValidateAsync(string decodedData, string encodedData, CancellationToken cancellationToken = default(CancellationToken));
}
