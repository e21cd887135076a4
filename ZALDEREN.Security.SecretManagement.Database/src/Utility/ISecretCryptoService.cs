namespace ZALDEREN.Security.SecretManagement.Database.Utility;

/// <summary>
/// Encrypts a secret value with a new salt, and decrypts it again with that salt.
/// </summary>
internal interface ISecretCryptoService
{
    Task<(string encryptedValue, string salt)> EncryptAsync(string value);

    Task<string> DecryptAsync(string encryptedValue, string salt);
}
