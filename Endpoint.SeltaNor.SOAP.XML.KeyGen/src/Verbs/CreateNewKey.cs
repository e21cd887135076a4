/*
 * Defines the CreateNewKey verb, whose options the command-line parser fills. It carries an
 * optional output file path, plus the service id and password, which are both marked required and
 * are encrypted into the key file.
 */
using CommandLine;

namespace Endpoint.SeltaNor.SOAP.XML.KeyGen.Verbs
{
    [Verb("CreateNewKey", HelpText = "Creates a new secure key that can be used with the Endpoint.SeltaNor.SOAP.GEN plugin")]
    internal sealed class CreateNewKey : IVerb
    {

        #region Data

        #region Properties

        /// <summary>
        /// When omitted, Program generates a ".pk" file name in the application directory.
        /// </summary>
        [Option('f', "FilePath", HelpText = "The file path where the key will be saved", Required = false, Default = null)]
        public string? FilePath { get; set; }

        [Option('s', "ServiceId", HelpText = "The plain text service id to be encrypted", Required = true, Default = null)]
        public string? ServiceId { get; set; }

        [Option('p', "Password", HelpText = "The plain text user password to be encrypted", Required = true, Default = null)]
        public string? Password { get; set; }

        #endregion

        #endregion

    }
}
