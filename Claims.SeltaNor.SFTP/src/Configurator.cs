/*
 * Loads the plugin settings once, at construction, by deserializing a JSON file with a fixed name
 * from the application's base directory, and exposes them through Configuration. The logger may be
 * null, since the parameterless constructor passes null and each log call uses the
 * null-conditional operator.
 */
using Claims.SeltaNor.SFTP.Configuration;
using Claims.SeltaNor.SFTP.Serialization;
using Microsoft.Extensions.Logging;

namespace Claims.SeltaNor.SFTP
{
    internal sealed class Configurator : IConfigurator
    {
        private const string CONFIGURATION_FILE_NAME = "Claims.SeltaNor.SFTP.json";
        private readonly ILogger _logger;

        public ConfigurationSource Configuration { get; private set; }

        public Configurator() : this(logger: null!)
        {
        }

        public Configurator(ILogger logger)
        {
            _logger = logger;
            // Because loading runs in the constructor, any failure from reading or deserializing
            // the file surfaces when the Configurator is created.
            LoadConfiguration();
        }

        private void LoadConfiguration()
        {
            _logger?.LogDebug("Loading {configFile} for Claims.SeltaNor.SFTP...", CONFIGURATION_FILE_NAME);
            Configuration = AppJsonSerializer.Default.DeserializeFromFile<ConfigurationSource>(GetConfigurationFilePath());
        }

        private string GetConfigurationFilePath()
        {
            // Resolving against the base directory means the host process's working directory does
            // not affect which file is read.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIGURATION_FILE_NAME);
        }
    }
}
