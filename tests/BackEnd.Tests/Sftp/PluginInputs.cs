using Claims.SeltaNor.SFTP.Configuration;
using Claims.SeltaNor.SFTP.Model;

namespace BackEnd.Tests.Sftp;

/// <summary>
/// A claim file as a host hands it to the SFTP plug-in.
/// </summary>
internal sealed record ClaimFile(string Document, string FileName) : ISubmitClaimDocument
{
    public string AsString() => Document;
}

/// <summary>
/// Plug-in settings given by a test instead of the settings file.
/// </summary>
internal sealed class Configured(ConfigurationSource configuration) : IConfigurator
{
    public ConfigurationSource Configuration => configuration;
}
