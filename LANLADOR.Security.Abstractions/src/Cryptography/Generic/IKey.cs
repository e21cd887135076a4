/*
 * Typed key contract that exposes its content as a sequence, plus a hash and a header.
 */
using System.Collections.Generic;

namespace LANLADOR.Security.Abstractions.Cryptography.Generic;

public interface IKey<TDataFormat>
{
    IEnumerable<TDataFormat> GetContent();

    TDataFormat GetHash();

    TDataFormat GetHeader();
}
