/*
 * Declares the CreateConnStr command-line verb and its two required options, which the parser
 * fills in before the command runs.
 */
using CommandLine;

namespace dorbeTix.Claims.Service.ConnString.Gen.Verbs;

[Verb("CreateConnStr", HelpText = "Creates an encrypted connection string file to be used in the Claims Service")]
internal sealed class CreateConnStr : IVerb
{
    /// <summary>
    /// null! only silences nullable warnings; because the option is Required, parsing fails when it
    /// is absent, so the command always sees it set.
    /// </summary>
    [Option('f', "FilePath", Required = true, HelpText = "The file path where the key will be saved")]
    public string FilePath { get; set; } = null!;
    
    [Option('c', "ConnectionString", Required = true, HelpText = "The connection string to be encrypted. Example:  \n\n     - Oracle: \"User Id=user;Password=pass;Data Source=localhost:1521/ORCL;Max Pool Size=500\"\n     \n     - EnterpriseDB: \"User ID=user;Password=pass;Host=localhost;Port=5432;Database=db;Pooling=true;Min Pool Size=0;Max Pool Size=100\"")]
    public string ConnectionString { get; set; } = null!;
}
