/*
 * Command-line verb whose three required options, each with a short and long name, are bound by
 * the parser, for example CreateNewKey -f key.txt -u name -p secret.
 */
using CommandLine;

namespace Claims.SeltaNor.SFTP.KeyGen.Verbs
{
    [Verb("CreateNewKey", HelpText = "Creates a new secure key that can be used with the Claims.SeltaNor.SFTP plugin")]
    sealed internal class CreateNewKey : IVerb
    {
        [Option('f', "FilePath", Required = true, HelpText = "The file path where the key will be saved")]
        public string? FilePath { get; set; }

        [Option('u', "Username", Required = true, HelpText = "The plain text username to be encrypted")]
        public string? Username { get; set; }

        [Option('p', "Password", Required = true, HelpText = "The plain text user password to be encrypted")]
        public string? Password { get; set; }
    }
}
