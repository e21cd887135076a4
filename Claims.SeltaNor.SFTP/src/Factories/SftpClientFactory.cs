using Renci.SshNet;

namespace Claims.SeltaNor.SFTP.Factories;

internal class SftpClientFactory
{
    /// <summary>
    /// A new client for each operation; the caller connects and disposes it.
    /// </summary>
    public ISftpClient Create(string host, string username, string password) => new SftpClient(host, username, password);
}
