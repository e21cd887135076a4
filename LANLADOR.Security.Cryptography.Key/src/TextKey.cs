using System.Collections.Generic;
using LANLADOR.Security.Abstractions.Cryptography;
using LANLADOR.Security.Abstractions.Cryptography.Generic;

namespace LANLADOR.Security.Cryptography.Key;

/// <summary>
/// Defines a type encapsulating a text base key file.
/// </summary>
public class TextKey : IKey, IKey<string> {
    /// <summary>
    /// Holds the lines exactly as given; the setters store the reference as passed and never check
    /// it, so a null or empty sequence here means a key with no content.
    /// </summary>
    private IEnumerable<string> _content;

    /// <summary>
    /// Unlike TextKeyFile, header and hash here are independent fields, so a key built in memory
    /// can have a hash without a header or content.
    /// </summary>
    private string _hash;
    private string _header;

    /// <summary>
    /// Initializes a new instance of the <see cref="TextKey"/> class.
    /// </summary>
    public TextKey() { }

    /// <summary>
    /// Returns the content of the current key.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<string> GetContent() => _content;

    /// <inheritdoc/>
    object IKey.GetContent() => GetContent();

    /// <summary>
    /// Returns the hash value of the content of the current key.
    /// </summary>
    /// <returns></returns>
    public string GetHash() => _hash;

    /// <inheritdoc/>
    object IKey.GetHash() => GetHash();

    /// <summary>
    /// Returns the header of the current key.
    /// </summary>
    /// <returns></returns>
    public string GetHeader() => _header;

    /// <inheritdoc/>
    object IKey.GetHeader() => GetHeader();

    /// <summary>
    /// Sets the content of the current key.
    /// </summary>
    /// <param name="content"></param>
    public void SetContent(IEnumerable<string> content) => _content = content;

    /// <summary>
    /// Sets the hash value of the current key.
    /// </summary>
    /// <param name="hash"></param>
    public void SetHash(string hash) => _hash = hash;

    /// <summary>
    /// Sets the header of the current key.
    /// </summary>
    /// <param name="header"></param>
    public void SetHeader(string header) => _header = header;
}
