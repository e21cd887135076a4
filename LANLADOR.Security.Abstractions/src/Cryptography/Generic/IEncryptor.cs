/*
 * Typed encryption contract that turns decoded data into encoded data, with a synchronous form and
 * a cancellable asynchronous form.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Cryptography.Generic;

public interface IEncryptor<TDecodedData, TEncodedData>  : ICryptographyEntity
{
    TEncodedData Encrypt(TDecodedData decodedData);

    Task<TEncodedData> EncryptAsync(TDecodedData decodedData, CancellationToken cancellationToken = default);
}
