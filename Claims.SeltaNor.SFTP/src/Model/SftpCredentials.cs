/*
 * Holds a user name and password as plain settable strings.
 */
namespace Claims.SeltaNor.SFTP.Model;

internal sealed class SftpCredentials
{
    public string Username { get; set; }
    public string Password { get; set; }
}
