/*
 * Loads the plug-in's JSON settings once, while the object is constructed, from a fixed file name
 * in the application base directory, and exposes the result through Configuration.
 */
using Endpoint.SeltaNor.SOAP.GEN.Configuration;
using Endpoint.SeltaNor.SOAP.GEN.Serialization;
using Microsoft.Extensions.Logging;

namespace Endpoint.SeltaNor.SOAP.GEN
{
    /// <summary>
    /// Reads the plug-in's settings file, beside the running program, when it is built.
    /// </summary>
    internal sealed class Configurator
    {
        private const string CONFIGURATION_FILE_NAME = "Endpoint.SeltaNor.SOAP.GEN.json";
        private readonly ILogger _logger;

        /// <summary>
        /// Only LoadConfiguration assigns this, so a new instance is needed to read the file again.
        /// </summary>
        public ConfigurationSource Configuration { get; private set; }

        /// <summary>
        /// The logger may be null, because every log call uses null-conditional access.
        /// </summary>
        public Configurator(ILogger logger)
        {
            _logger = logger;
            LoadConfiguration();
        }

        private void LoadConfiguration()
        {
            _logger?.LogDebug("Loading {configFile} for Endpoint.SeltaNor.SOAP.GEN...", CONFIGURATION_FILE_NAME);
            Configuration = AppJsonSerializer.Default.DeserializeFromFile<ConfigurationSource>(GetConfigurationFilePath());
        }

        private string GetConfigurationFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIGURATION_FILE_NAME);
        }
    }
}
