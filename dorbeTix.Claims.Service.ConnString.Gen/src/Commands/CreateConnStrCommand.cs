/*
 * Encrypts the connection string from a CreateConnStr verb and writes a three-line file: a fixed
 * code, the encryptor's salt, then the ciphertext. ExecuteAsync validates and casts the verb,
 * reformats the path with Utils.FormatPath, then encrypts and writes, passing the cancellation
 * token to both steps.
 */
using LANLADOR.Path;
using LANLADOR.Security.Cryptography.Encryption.Basic;
using dorbeTix.Claims.Service.ConnString.Gen.Verbs;

namespace dorbeTix.Claims.Service.ConnString.Gen.Commands;

internal sealed class CreateConnStrCommand : ICommand<IVerb>
{
    /// <summary>
    /// Written unchanged as the first line of every output file.
    /// </summary>
    private const string _fileCode = "1982E06E-52C0-4EF8-AE6B-F6923BDA80DC";
    public async Task ExecuteAsync(IVerb verb, CancellationToken cancellationToken = default)
    {
        ValidateVerb(verb);
        var createConnStr = (CreateConnStr)verb;

        createConnStr.FilePath = Utils.FormatPath(createConnStr.FilePath);

        using var stringEncryptor = new StringEncryptor();

        var encryptedValue = await stringEncryptor.EncryptAsync(createConnStr.ConnectionString, cancellationToken);

        string[] lines =
        [
            _fileCode,
            stringEncryptor.Salt,
            encryptedValue
        ];

        // Salt is read here, before the encryptor is disposed at the end of the method; an
        // existing file at the path is overwritten.
        await File.WriteAllLinesAsync(createConnStr.FilePath, lines, cancellationToken);
    }

    private static void ValidateVerb(IVerb verb)
    {
        ArgumentNullException.ThrowIfNull(verb, nameof(verb));

        if (verb is not CreateConnStr createConnStr)
            throw new ArgumentException("The specified verb is not supported", nameof(verb));

        ArgumentException.ThrowIfNullOrWhiteSpace(createConnStr.FilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(createConnStr.ConnectionString);
    }
}
