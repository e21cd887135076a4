/*
 * Class-level attribute that carries a unique identifier string; one class may carry several of
 * them, and derived classes do not inherit them.
 */
using System;

namespace LANLADOR.Security.Abstractions.Cryptography;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public sealed class CryptographyEntityCompatibilityAttribute : Attribute
{
    public string UniqueIdentifier { get; private set; }

    public CryptographyEntityCompatibilityAttribute(string uniqueIdentifier)
    {
        UniqueIdentifier = uniqueIdentifier;
    }
}
