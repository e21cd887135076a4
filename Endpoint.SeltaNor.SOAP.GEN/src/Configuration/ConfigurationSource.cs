namespace Endpoint.SeltaNor.SOAP.GEN.Configuration
{
    /// <summary>
    /// The content of Endpoint.SeltaNor.SOAP.GEN.json.
    /// </summary>
    internal sealed class ConfigurationSource
    {
        /// <summary>
        /// The address the SOAP envelope is posted to.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The key file made by the SOAP GEN key generator; a leading "." part means the program
        /// folder.
        /// </summary>
        public string KeyFile { get; set; }
    }
}
