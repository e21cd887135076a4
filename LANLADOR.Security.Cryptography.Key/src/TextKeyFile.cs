using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LANLADOR.Security.Abstractions.Cryptography;
using LANLADOR.Security.Abstractions.Cryptography.Generic;

namespace LANLADOR.Security.Cryptography.Key;

/// <summary>
/// Defines a type representing a text based key file.
/// </summary>
public sealed class TextKeyFile : IKey, IKey<string>, IKeyFile {
    private readonly Encoding _encoding;

    /// <summary>
    /// Starts empty rather than null so the getters return null, and GetContent an empty sequence,
    /// before any load.
    /// </summary>
    private string[] _data = Array.Empty<string>();

    /// <summary>
    /// Initializes a new instance of the <see cref="TextKeyFile"/> class.
    /// </summary>
    public TextKeyFile() : this(Encoding.UTF8) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="TextKeyFile"/> class.
    /// </summary>
    /// <param name="encoding"></param>
    public TextKeyFile(Encoding encoding) => _encoding = encoding;

    /// <summary>
    /// Gets the content of the current key.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<string> GetContent() => _data.Skip(2);

    /// <summary>
    /// Returns the content of the key.
    /// </summary>
    /// <returns></returns>
    object IKey.GetContent() => GetContent();

    /// <summary>
    /// Gets the hash value of the current key.
    /// </summary>
    /// <returns></returns>
    public string GetHash() {
        // A file needs at least two lines for a hash; the loaders only ever store three or more,
        // so this guard matters only before loading.
        if (_data.Length < 2) {
            return null;
        }

        return _data[1];
    }

    /// <inheritdoc/>
    object IKey.GetHash() => GetHash();

    /// <summary>
    /// Gets the header value of the current key.
    /// </summary>
    /// <returns></returns>
    public string GetHeader() {
        if (_data.Length < 1) {
            return null;
        }

        return _data[0];
    }

    /// <inheritdoc/>
    object IKey.GetHeader() => GetHeader();

    /// <summary>
    /// Loads the key file from the given path.
    /// </summary>
    /// <param name="path"></param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="FileNotFoundException"></exception>
    public void Load(string path) {
        if (string.IsNullOrEmpty(path)) {
            throw new ArgumentNullException(nameof(path));
        }

        if (!File.Exists(path)) {
            throw new FileNotFoundException("Could not find specified key file.", path);
        }

        // Opened for async I/O but read synchronously; FileShare.Read lets other readers open the
        // file while it is loaded.
        using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);

        Load(fileStream);
    }

    /// <summary>
    /// Loads the key from the given <paramref name="fileStream"/>.
    /// </summary>
    /// <param name="fileStream"></param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    public void Load(FileStream fileStream) {
        if (fileStream == null) {
            throw new ArgumentNullException(nameof(fileStream));
        }

        if (!fileStream.CanRead) {
            throw new InvalidOperationException("Cannot read from input stream");
        }

        var data = new List<string>();

        // Disposing the reader also disposes the caller's stream, so the stream cannot be reused
        // after Load.
        using (var reader = new StreamReader(fileStream, _encoding)) {
            string line;

            while ((line = reader.ReadLine()) != null) {
                // Blank lines are dropped, so blank lines between header, hash and content do not
                // shift which line counts as the hash.
                if (string.IsNullOrEmpty(line)) {
                    continue;
                }

                // Trim already removes a trailing carriage return, so the check below finds one
                // only if it is not at the end after trimming.
                line = line.Trim();

                if (line.EndsWith("\r")) {
                    line = line.Replace("\r", "");
                }

                data.Add(line);
            }
        }

        // Header, hash and at least one content line are required; a failed load leaves the
        // previous data untouched.
        if (data.Count < 3) {
            throw new InvalidOperationException("Key is missing one or more segments.");
        }

        this._data = [.. data];
    }

    /// <summary>
    /// Asynchronously loads the key from the given <paramref name="fileStream"/>.
    /// </summary>
    /// <param name="fileStream"></param>
    /// <param name="bufferSizeInBytes"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task LoadAsync(FileStream fileStream, int bufferSizeInBytes = 1024, CancellationToken cancellationToken = default) {
        if (fileStream == null) {
            throw new ArgumentNullException(nameof(fileStream));
        }

        if (!fileStream.CanRead) {
            throw new InvalidOperationException("Cannot read from input stream");
        }

        var builder = new StringBuilder();
        var buffer = new byte[bufferSizeInBytes];
        var decoder = _encoding.GetDecoder();
        // The cancellation token is not passed to ReadAsync, so a read cannot be cancelled once
        // started.
        var bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length);

        while (bytesRead > 0) {
            // A shared decoder keeps state between chunks, so a multi-byte character split across
            // two buffer reads decodes correctly.
            var chars = new char[decoder.GetCharCount(buffer, 0, bytesRead)];
            decoder.GetChars(buffer, 0, bytesRead, chars, 0);
            builder.Append(chars);

            bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length);
        }

        if (builder.Length <= 0) {
            throw new InvalidOperationException("Failed to load from stream");
        }

        // Both '\r' and '\n' split lines, so blank lines in files with '\r\n' endings are dropped
        // as empty entries.
        var data = builder.ToString().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

        // Counted before trimming, so a line of only spaces still counts as a segment here, unlike
        // in Load.
        if (data.Length < 3) {
            throw new InvalidOperationException("Key is missing one or more segments.");
        }

        for (var i = 0; i < data.Length; i++) {
            data[i] = data[i].Trim();

            if (data[i].EndsWith("\r")) {
                data[i] = data[i].Replace("\r", "");
            }
        }

        _data = data;
    }

    /// <summary>
    /// Asynchronously loads the key file from the given path.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="bufferSizeInBytes"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public async Task LoadAsync(string path, int bufferSizeInBytes = 1024, CancellationToken cancellationToken = default) {
        if (string.IsNullOrEmpty(path)) {
            throw new ArgumentNullException(nameof(path));
        }

        if (!File.Exists(path)) {
            throw new FileNotFoundException("Could not find specified key file.", path);
        }

        // The buffer size serves as both the FileStream buffer and the read chunk size; zero or
        // negative values throw.
        using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSizeInBytes, true)) {
            await LoadAsync(fileStream, bufferSizeInBytes, cancellationToken);
        }
    }
}
