/*
 * Typed encryptor that adds a check of decoded data against encoded data; the check takes strings
 * whatever the type parameters are, and returns nothing.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Cryptography.Generic;

public interface IOneWayEncryptor<TDecodedData, TEncodedData>: IEncryptor<TDecodedData, TEncodedData>, ICryptographyEntity
{
    void Validate(string decodedData, string encodedData);

    Task ValidateAsync(string decodedData, string encodedData, CancellationToken cancellationToken = default);
}
