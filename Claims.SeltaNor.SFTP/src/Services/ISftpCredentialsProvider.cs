using Claims.SeltaNor.SFTP.Model;

namespace Claims.SeltaNor.SFTP.Services;

/// <summary>
/// Gives the credentials of the SFTP server; disposed after each use.
/// </summary>
internal interface ISftpCredentialsProvider : IDisposable
{
    /// <summary>
    /// Reads the user name and password, from the secret store when it holds both, else from the
    /// key file.
    /// </summary>
    Task<SftpCredentials> GetSftpCredentialsAsync(CancellationToken cancellationToken = default);
}
