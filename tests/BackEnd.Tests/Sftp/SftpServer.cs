using BackEnd.Tests.KeyFiles;
using Renci.SshNet;

namespace BackEnd.Tests.Sftp;

/// <summary>
/// The real SFTP server that tests/sftp-server.sh starts on 127.0.0.1:22 for the user "claims".
/// </summary>
internal static class SftpServer
{
    public const string User = "claims";
    public const string Password = "claims-pass";

    private static readonly Lazy<string> s_keyFile = new(() =>
    {
        // The plug-in's settings file beside the program names this key file.
        var path = Path.Combine(AppContext.BaseDirectory, "Claims.SeltaNor.SFTP.pk");
        var result = ProgramRunner.Run("Claims.SeltaNor.SFTP.KeyGen", "CreateNewKey", "-f", path, "-u", User, "-p", Password);
        Assert.Equal(0, result.ExitCode);
        return path;
    });

    /// <summary>
    /// Writes the key file of the shipped settings once, with the SFTP key generator.
    /// </summary>
    public static string EnsureKeyFile() => s_keyFile.Value;

    public static SftpClient Connect()
    {
        var client = new SftpClient("127.0.0.1", User, Password);
        client.Connect();
        return client;
    }

    public static void Put(string path, string content)
    {
        using var client = Connect();
        client.WriteAllText(path, content);
    }
}
