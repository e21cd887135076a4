/*
 * Untyped salt generator that returns an object of a caller-given size.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Cryptography;

public interface ISaltGenerator
{
    object Generate(int size);

    Task<object> GenerateAsync(int size, CancellationToken cancellationToken = default);
}
