/*
 * Supplies the salt for the string encryptor and decryptor. A named secret from the secret manager
 * is preferred, with the hash of a key file named in configuration as the fallback.
 */
using dorbeTix.Claims.Service.Configuration;
using dorbeTix.Claims.Service.Validation;
using LANLADOR.Security.SecretManagement.Abstractions;
using System.Threading.Tasks;

namespace dorbeTix.Claims.Service.Util;

internal class MasterKeyProvider
{
    private readonly IConfiguration _configuration;
    private readonly KeyFileLoader _keyFileLoader;
    private readonly ISecretManagerAsync _secretManager;

    private const string CLAIMS_ENCRYPTION_KEY_NAME = "CLAIMS_ENCRYPTION_KEY";

    public MasterKeyProvider ( IConfiguration configuration, KeyFileLoader keyFileLoader, ISecretManagerAsync secretManager )
    {
        _configuration = configuration;
        _keyFileLoader = keyFileLoader;
        _secretManager = secretManager;
    }

    /// <summary>
    /// Asynchronously retrieves the master key salt.
    /// </summary>
    /// <returns>The master key salt value.</returns>
    public async Task<string?> GetMasterKeySaltAsync ()
    {
        try
        {
            // Any exception from the secret manager is swallowed, and a null or empty secret is
            // treated the same way; both fall through to the key file.
            var secretValue = await _secretManager.GetSecretAsync ( CLAIMS_ENCRYPTION_KEY_NAME );
            if ( !string.IsNullOrEmpty ( secretValue ) )
            {
                return secretValue;
            }
        } catch
        {
        }

        return GetMasterKeySaltFromFile ();
    }

    private string GetMasterKeySaltFromFile ()
    {
        var apiOptions = new WebAPIOptions ();
        _configuration.GetSection ( "WebAPI" ).Bind ( apiOptions );

        // The fallback requires WebAPI:Claims:EncryptionKeyPath. The path goes to the loader as
        // configured, so a missing file throws FileNotFoundException.
        if ( apiOptions.Claims == null )
            throw new InvalidConfigurationException ( "Claims", "Claims is not configured on appSettings.json" );

        if ( string.IsNullOrEmpty ( apiOptions.Claims.EncryptionKeyPath ) )
            throw new InvalidConfigurationException ( "EncryptionKeyPath", "Encryption key path is not set!" );

        var keyFile = _keyFileLoader.LoadKeyFile ( apiOptions.Claims.EncryptionKeyPath );

        return keyFile.GetHash ();

    }
}
