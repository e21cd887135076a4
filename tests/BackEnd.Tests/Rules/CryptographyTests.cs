/*
 * Exercises the basic string encryptor with two decryptors that share its salt, rejection of salts
 * that are not 32 bytes, one-way hash validation, and the line layout a text key file needs before
 * it loads.
 */
using LANLADOR.Security.Abstractions.Extensions;
using LANLADOR.Security.Cryptography.Decryption.Basic;
using LANLADOR.Security.Cryptography.Encryption.Basic;
using LANLADOR.Security.Cryptography.Key;

namespace BackEnd.Tests.Rules;

public class CryptographyTests
{
    [Fact]
    public async Task Text_encrypted_with_a_generated_salt_decrypts_with_that_salt()
    {
        using var encryptor = new StringEncryptor();
        var encrypted = await encryptor.EncryptAsync("ISA*00*~");

        // Both decryptors get the salt the encryptor generated; the plain one returns a string,
        // the secure one a value read back through ToPlainText.
        using var decryptor = new RawStringDecryptor { Salt = encryptor.Salt };
        using var secureDecryptor = new StringDecryptor { Salt = encryptor.Salt };
        Assert.Equal("ISA*00*~", await decryptor.DecryptAsync(encrypted));
        Assert.Equal("ISA*00*~", secureDecryptor.Decrypt(encrypted).ToPlainText());
    }

    [Fact]
    public void A_salt_that_is_not_32_bytes_is_rejected_both_ways()
    {
        using var encryptor = new StringEncryptor { Salt = "too-short" };
        using var decryptor = new RawStringDecryptor { Salt = "too-short" };

        Assert.Throws<ArgumentException>(() => encryptor.Encrypt("value"));
        Assert.Throws<ArgumentException>(() => decryptor.Decrypt("AAAA"));
    }

    [Fact]
    public void One_way_validation_fails_on_a_mismatch_and_passes_on_a_match()
    {
        using var hasher = new OneWayStringEncryptor();
        var hash = hasher.Encrypt("secret");

        // Validate signals a mismatch by throwing, so a call that returns is the whole success
        // check.
        hasher.Validate("secret", hash);
        Assert.Throws<EncryptionValidationException>(() => hasher.Validate("other", hash));
    }

    [Fact]
    public async Task A_key_file_needs_a_header_a_hash_and_content()
    {
        var path = Path.GetTempFileName();
        // A header, a blank line and a hash with no content line after them: both Load and
        // LoadAsync must throw.
        await File.WriteAllLinesAsync(path, ["HEADER", "", "HASH"]);

        Assert.Throws<InvalidOperationException>(() => new TextKeyFile().Load(path));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new TextKeyFile().LoadAsync(path));

        // Once a content line follows, the file loads and GetHash returns the third line.
        await File.WriteAllTextAsync(path, "HEADER\r\n\r\nHASH\r\nCONTENT\r\n");
        var keyFile = new TextKeyFile();
        await keyFile.LoadAsync(path);
        Assert.Equal("HASH", keyFile.GetHash());
        File.Delete(path);
    }
}
