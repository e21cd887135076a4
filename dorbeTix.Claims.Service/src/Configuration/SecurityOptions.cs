namespace dorbeTix.Claims.Service.Configuration
{
    /// <summary>
    /// Options read from the configuration node named by NODE.
    /// </summary>
    internal class SecurityOptions
    {
        /// <summary>
        /// Gets the configuration node name.
        /// </summary>
        public const string NODE = "Security";

        /// <summary>
        /// Gets or sets the encryption key path.
        /// </summary>
        public string EncryptionKeyPath { get; set; }
    }
}
