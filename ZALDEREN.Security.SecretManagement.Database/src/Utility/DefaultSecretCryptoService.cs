/*
 * Encrypts and decrypts secret values with a salt generated for each call. EncryptAsync generates
 * a 24-byte salt, encrypts with it and returns both. DecryptAsync needs that same salt back
 * together with the ciphertext.
 */
using LANLADOR.Security.Abstractions.Cryptography.Generic;
using LANLADOR.Security.Cryptography.Decryption.Basic;
using LANLADOR.Security.Cryptography.Encryption.Basic;

namespace ZALDEREN.Security.SecretManagement.Database.Utility;

internal sealed class DefaultSecretCryptoService : ISecretCryptoService
{
    private readonly ISaltGenerator<string> _saltGenerator;
    internal const int  SALT_SIZE_IN_BYTES = 24;

    public DefaultSecretCryptoService(ISaltGenerator<string> saltGenerator)
    {
        _saltGenerator = saltGenerator;
    }

    public async Task<(string encryptedValue, string salt)> EncryptAsync(string value)
    {
        string salt = await _saltGenerator.GenerateAsync(SALT_SIZE_IN_BYTES);

        // The encryptor is disposed when the method returns, so a new one is created for every
        // value.
        using var encryptor = new StringEncryptor { Salt = salt };
        string encryptedValue = await encryptor.EncryptAsync(value);
        
        return (encryptedValue, salt);
    }
    
    public async Task<string> DecryptAsync(string encryptedValue, string salt)
    {
        using var decryptor = new RawStringDecryptor { Salt = salt };
        return await decryptor.DecryptAsync(encryptedValue);
    }
}
