namespace Claims.SeltaNor.SFTP.Configuration;

/// <summary>
/// Gives the plug-in's settings, read from its settings file.
/// </summary>
internal interface IConfigurator
{
    ConfigurationSource Configuration { get; }
}
