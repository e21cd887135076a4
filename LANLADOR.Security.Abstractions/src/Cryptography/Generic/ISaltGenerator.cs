/*
 * Typed salt generator that produces output of a caller-given size, synchronously or
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Cryptography.Generic;

public interface ISaltGenerator<TOutput>
{
    TOutput Generate(int size);

    Task<TOutput> GenerateAsync(int size, CancellationToken cancellationToken = default);
}
