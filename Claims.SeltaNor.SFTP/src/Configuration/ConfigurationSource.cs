namespace Claims.SeltaNor.SFTP.Configuration;

/// <summary>
/// The content of Claims.SeltaNor.SFTP.json.
/// </summary>
internal sealed class ConfigurationSource
{
    public SftpOptions SftpOptions { get; set; }
    public SubmitOptions SubmitOptions { get; set; }
}

internal sealed class SftpOptions
{
    /// <summary>
    /// The clearing house's SFTP server, reached on port 22.
    /// </summary>
    public string Host { get; set; }
    public SftpCredentialsOptions SftpCredentials { get; set; }
}

internal sealed class SftpCredentialsOptions
{
    /// <summary>
    /// The sender id that prefixes every uploaded file name.
    /// </summary>
    public string OrganizationId { get; set; }

    /// <summary>
    /// The key file made by the SFTP key generator; read when the secret store has no credentials.
    /// </summary>
    public string KeyFile { get; set; }
}

internal sealed class SubmitOptions
{
    public bool UseTestFolders { get; set; }
    public bool MedicalMessageTypeOnly { get; set; }
}
