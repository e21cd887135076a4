/*
 * Declares the CreateNewKey command-line verb; the parser fills its options, and Program encrypts
 * ServiceId and, when non-empty, Password into the key file.
 */
using CommandLine;

namespace Endpoint.SeltaNor.SOAP.GEN.KeyGen.Verbs
{
    [Verb("CreateNewKey", HelpText = "Creates a new secure key that can be used with the Endpoint.SeltaNor.SOAP.GEN plugin")]
    internal sealed class CreateNewKey : IVerb
    {
        /// <summary>
        /// When null or empty, Program saves the key as a generated .pk file under the application
        /// base directory.
        /// </summary>
        [Option('f', "FilePath", Required = false, Default = null, HelpText = "The file path where the key will be saved")]
        public string? FilePath { get; set; }

        [Option('s', "ServiceId", Required = true, Default = null, HelpText = "The plain text service id to be encrypted")]
        public string? ServiceId { get; set; }

        [Option('p', "Password", Required = true,  Default = null, HelpText = "The plain text user password to be encrypted")]
        public string? Password { get; set; }
    }
}
