/*
 * Untyped key contract that exposes its content, hash and header as objects; IKeyFile adds loading
 * from a path or an open FileStream, and its async variants take a buffer size that defaults to
 * 1024.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LANLADOR.Security.Abstractions.Cryptography;

public interface IKey
{
    object GetContent();

    object GetHash();

    object GetHeader();
}

public interface IKeyFile : IKey
{
    void Load(System.IO.FileStream path);

    void Load(string path);

    Task LoadAsync(System.IO.FileStream fileStream, int bufferSizeInBytes = 1024,CancellationToken cancellationToken = default);

    Task LoadAsync(string path, int bufferSizeInBytes = 1024, CancellationToken cancellationToken = default);
}
