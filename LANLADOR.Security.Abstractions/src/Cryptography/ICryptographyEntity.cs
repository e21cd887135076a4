using System;

namespace LANLADOR.Security.Abstractions.Cryptography;

/// <summary>
/// Base of every encryptor and decryptor; each holds an algorithm that is released on Dispose.
/// </summary>
public interface ICryptographyEntity : IDisposable
{
}
