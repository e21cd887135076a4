/*
 * Typed decryption contract that turns encoded data into decoded data, with a synchronous form and
 * a cancellable asynchronous form.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Cryptography.Generic;

public interface IDecryptor<TDecodedData, TEncodedData> : ICryptographyEntity
{
    TDecodedData Decrypt(TEncodedData encodedData);

    Task<TDecodedData> DecryptAsync(TEncodedData encodedData, CancellationToken cancellationToken = default);
}
