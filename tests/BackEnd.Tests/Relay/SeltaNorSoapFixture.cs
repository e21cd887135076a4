using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BackEnd.Tests.KeyFiles;

namespace BackEnd.Tests.Relay;

/// <summary>
/// The clearing house's stand-in (stubs/SeltaNorSoap) as a real process on 127.0.0.1, and the SOAP
/// GEN plug-in's settings file and key file (made with Endpoint.SeltaNor.SOAP.GEN.KeyGen) beside the test assembly,
/// where the plug-in reads them. Test classes that look up eligibility join
/// <see cref="Collection"/>, so none runs while another has the stand-in stopped.
/// </summary>
public sealed class SeltaNorSoapFixture : IDisposable
{
    public const string Collection = "SeltaNor SOAP stand-in";
    public const string ServiceId = "relay-tests";
    public const string Password = "relay-tests-pass";

    private readonly string _keyFile = ProgramRunner.TempFile();
    private Process _process;

    public SeltaNorSoapFixture()
    {
        var (exitCode, output, _) = ProgramRunner.Run("Endpoint.SeltaNor.SOAP.GEN.KeyGen", "CreateNewKey", "-f", _keyFile, "-s", ServiceId, "-p", Password);
        if (exitCode != 0)
            throw new InvalidOperationException(output);

        Start();
    }

    public string Url { get; private set; }

    /// <summary>
    /// Starts the stand-in on a free port and points the plug-in's settings file at it.
    /// </summary>
    public void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}/";

        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "SeltaNorSoap.dll"), "--urls", Url, "--ServiceId", ServiceId, "--Password", Password })
            startInfo.ArgumentList.Add(arg);
        _process = Process.Start(startInfo)!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!Listening(port))
        {
            if (_process.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException("The SeltaNor SOAP stand-in did not start.");
            Thread.Sleep(100);
        }

        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Endpoint.SeltaNor.SOAP.GEN.json"), JsonSerializer.Serialize(new { Url, KeyFile = _keyFile }));
    }

    public void Stop()
    {
        if (_process == null)
            return;

        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        _process = null;
    }

    public void Dispose()
    {
        Stop();
        File.Delete(_keyFile);
    }

    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}

[CollectionDefinition(SeltaNorSoapFixture.Collection)]
public class SeltaNorSoapCollection : ICollectionFixture<SeltaNorSoapFixture>
{
}
