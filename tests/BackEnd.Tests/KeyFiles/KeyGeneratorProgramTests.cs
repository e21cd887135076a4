/*
 * Runs each built key-file program as a separate process through ProgramRunner. It checks the
 * written file's first line and that the remaining lines decrypt, with the file's own salt, back
 * to the values that were given.
 */
namespace BackEnd.Tests.KeyFiles;

public class KeyGeneratorProgramTests
{
    [Theory]
    [InlineData("dorbeTix.Claims.Service.ConnString.Gen", "CreateConnStr", "-c", "User Id=u;Password=p;Data Source=localhost:1521/ORCL")]
    [InlineData("Claims.SeltaNor.SFTP.KeyGen", "CreateNewKey", "-u", "sftp-user", "-p", "sftp-pass")]
    [InlineData("Endpoint.SeltaNor.SOAP.GEN.KeyGen", "CreateNewKey", "-s", "service-id", "-p", "service-pass")]
    [InlineData("Endpoint.SeltaNor.SOAP.XML.KeyGen", "CreateNewKey", "-s", "service-id", "-p", "service-pass")]
    public void Program_writes_a_key_file_that_decrypts_with_its_own_salt(string program, string verb, params string[] options)
    {
        var file = ProgramRunner.TempFile();
        try
        {
            // The verb comes first, then -f with the file path, then the program's own options.
            var (exitCode, output, _) = ProgramRunner.Run(program, [verb, "-f", file, .. options]);

            Assert.True(exitCode == 0, output);
            // This first line is the same for all four programs.
            Assert.Equal("1982E06E-52C0-4EF8-AE6B-F6923BDA80DC", File.ReadLines(file).First());
            // The options are flag and value pairs, so the values sit at odd indexes; for example
            // "-u", "sftp-user", "-p", "sftp-pass" gives sftp-user then sftp-pass, which the
            // decrypted lines must equal in that order.
            var expected = options.Where((_, i) => i % 2 == 1);
            Assert.Equal(expected, ProgramRunner.DecryptKeyFile(file));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void A_missing_required_option_exits_with_2_and_help_on_stderr()
    {
        // -p is left out, so the program is expected to exit with 2 and name Password in the help
        // it writes to stderr.
        var (exitCode, _, error) = ProgramRunner.Run("Claims.SeltaNor.SFTP.KeyGen", "CreateNewKey", "-f", ProgramRunner.TempFile(), "-u", "user");

        Assert.Equal(2, exitCode);
        Assert.Contains("Password", error);
    }
}
