using System.Diagnostics;
using LANLADOR.Security.Abstractions.Extensions;
using LANLADOR.Security.Cryptography.Decryption.Basic;
using LANLADOR.Security.Cryptography.Key;

namespace BackEnd.Tests.KeyFiles;

/// <summary>
/// Runs a built program of the solution from the test output folder, as a user would.
/// </summary>
internal static class ProgramRunner
{
    public static (int ExitCode, string Output, string Error) Run(string assemblyName, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>
    /// Reads a key file the way the services do: the second line is the salt of the other lines.
    /// </summary>
    public static string[] DecryptKeyFile(string path)
    {
        var keyFile = new TextKeyFile();
        keyFile.Load(path);
        using var decryptor = new StringDecryptor { Salt = keyFile.GetHash() };
        return keyFile.GetContent().Select(line => decryptor.Decrypt(line).ToPlainText()).ToArray();
    }

    public static string TempFile(string extension = ".pk") => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
}
