namespace dorbeTix.Claims.Service.Configuration
{
    /// <summary>
    /// Lists the configured service providers alongside the one marked active.
    /// </summary>
    internal class EligibilityOptions
    {
        /// <summary>
        /// Gets the configuration node name.
        /// </summary>
        public const string NODE = "Eligibility";

        public string ActiveServiceProvider { get; set; }
        public List<ServiceProviderOptions> ServiceProviders { get; set; }
    }
}
