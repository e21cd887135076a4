using Claims.SeltaNor.SFTP.Configuration;
using Claims.SeltaNor.SFTP.Services;
using LANLADOR.Security.Cryptography.Decryption.Basic;
using LANLADOR.Security.SecretManagement.Abstractions;

namespace Claims.SeltaNor.SFTP.Factories;

internal interface ISftpCredentialsProviderFactory
{
    ISftpCredentialsProvider CreateSftpCredentialsProvider();
}

/// <summary>
/// Creates a new provider, with its own decryptor, for each call, because each one is disposed
/// after use.
/// </summary>
internal sealed class SftpCredentialsProviderFactory : ISftpCredentialsProviderFactory
{
    private readonly IConfigurator _configurator;
    private readonly ISecretManagerAsync _secretManager;

    public SftpCredentialsProviderFactory(IConfigurator configurator, ISecretManagerAsync secretManager)
    {
        _configurator = configurator;
        _secretManager = secretManager;
    }

    public ISftpCredentialsProvider CreateSftpCredentialsProvider()
        => new PkFileSftpCredentialsProvider(_configurator, new StringDecryptor(), _secretManager);
}
