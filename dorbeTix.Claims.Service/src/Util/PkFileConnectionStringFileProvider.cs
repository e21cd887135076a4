/*
 * Produces the database connection string. It reads an encrypted value from the key file named in
 * WebAPI:Security:EncryptionKeyPath and decrypts it, using the file's own hash as the salt. The
 * per-scope database and the secret manager are built from the result.
 */
using dorbeTix.Claims.Service.Configuration;
using dorbeTix.Claims.Service.Validation;
using LANLADOR.Path;
using LANLADOR.Security.Abstractions.Extensions;
using LANLADOR.Security.Cryptography.Decryption.Basic;
using LANLADOR.Security.Cryptography.Key;

namespace dorbeTix.Claims.Service.Util;

internal sealed class PkFileConnectionStringFileProvider : IConnectionStringProvider
{
    private readonly IConfiguration _configuration;
    private readonly KeyFileLoader _keyFileLoader;

    public PkFileConnectionStringFileProvider ( IConfiguration configuration, KeyFileLoader keyFileLoader )
    {
        _configuration = configuration;
        _keyFileLoader = keyFileLoader;
    }

    public string GetConnectionString ()
    {
        // Settings are bound on each call and the provider is scoped, so the key file is read
        // again for every scope that needs a connection string.
        var apiOptions = new WebAPIOptions ();
        _configuration.GetSection ( "WebAPI" ).Bind ( apiOptions );

        if ( apiOptions.Security == null )
            throw new InvalidConfigurationException ( "Security", "Security is not configured on appSettings.json" );

        if ( string.IsNullOrEmpty ( apiOptions.Security.EncryptionKeyPath ) )
            throw new InvalidConfigurationException ( "EncryptionKeyPath", "Encryption key path is not set!" );

        // Get the full encryption key file path
        var keyFilePath = Utils.FormatPath ( apiOptions.Security.EncryptionKeyPath );
        // The path goes through Utils.FormatPath before use, and a blank result is rejected here
        // before it reaches the file check.
        if ( string.IsNullOrWhiteSpace(keyFilePath) )
            throw new InvalidConfigurationException ( "EncryptionKeyPath", "Encryption key path is invalid" );

        // Load the encryption file and get the hash
        var encryptionKeyFile = _keyFileLoader.LoadKeyFile ( keyFilePath );
        if ( encryptionKeyFile == null )
            throw new InvalidConfigurationException ( "EncryptionKeyPath", "Encryption key file is not found!" );

        // Get the salt from the encryption key file.
        using var decryptor = new StringDecryptor
        {
            Salt = encryptionKeyFile.GetHash ()
        };

        // Get the encrypted connection string from the encryption key file
        var encryptedConnectionString = encryptionKeyFile.GetContent ().Single ();
        // Single above requires exactly one content entry and throws on none or several; the
        // decryptor is disposed when the method returns.
        var secureConnectionString = decryptor.Decrypt ( encryptedConnectionString );

        // The decrypted secure string is converted to plain text; a null decryption result comes
        // back as null.
        return secureConnectionString?.ToPlainText ()!;
    }
}
