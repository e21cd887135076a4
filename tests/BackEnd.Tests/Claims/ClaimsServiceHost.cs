using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Text;
using BackEnd.Tests.Database;
using BackEnd.Tests.KeyFiles;
using BackEnd.Tests.Sftp;
using LANLADOR.Security.Cryptography.Key;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.IdentityModel.Tokens;

namespace BackEnd.Tests.Claims;

/// <summary>
/// The claims service's real Program, set up as the README says: a stand-in database made from the
/// sql files holding the SYSOPTS issuer key, the connection string in a key file made by the
/// connection-string generator, a second key file whose hash salts the documents, the SFTP key
/// file of the plug-in's settings, and (through the SOAP fixture) the clearing house's stand-in.
/// </summary>
internal sealed class ClaimsServiceHost : WebApplicationFactory<dorbeTix.Claims.Service.Program>
{
    private const string IssuerKey = "claims-service-tests-issuer-key-of-64-bytes-for-hmac-sha256-sign";

    private readonly string _connectionKeyFile = ProgramRunner.TempFile();
    private readonly string _documentsKeyFile = ProgramRunner.TempFile();

    public ClaimsServiceHost()
    {
        Database = new StandInDatabase("secrets.sql", "sysopts.sql");
        InsertIssuerKeyAsync().GetAwaiter().GetResult();
        Assert.Equal(0, ProgramRunner.Run("dorbeTix.Claims.Service.ConnString.Gen", "CreateConnStr", "-f", _connectionKeyFile, "-c", Database.ConnectionString).ExitCode);
        Assert.Equal(0, ProgramRunner.Run("dorbeTix.Claims.Service.ConnString.Gen", "CreateConnStr", "-f", _documentsKeyFile, "-c", "documents").ExitCode);
        SftpServer.EnsureKeyFile();
    }

    public StandInDatabase Database { get; }

    /// <summary>
    /// The hash of the documents' key file, which salts the documents while no CLAIMS_ENCRYPTION_KEY
    /// secret is stored.
    /// </summary>
    public string DocumentsSalt
    {
        get
        {
            var keyFile = new TextKeyFile();
            keyFile.Load(_documentsKeyFile);
            return keyFile.GetHash();
        }
    }

    /// <summary>
    /// A client whose calls carry a bearer token signed with the issuer key less its first character.
    /// </summary>
    public HttpClient CreateAuthorizedClient()
    {
        var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(IssuerKey[1..])), SecurityAlgorithms.HmacSha256);
        var token = new JwtSecurityToken("dorbeTix", "dorbetix-public-api", expires: DateTime.UtcNow.AddMinutes(5), signingCredentials: credentials);
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", new JwtSecurityTokenHandler().WriteToken(token));
        return client;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("WebAPI:Security:EncryptionKeyPath", _connectionKeyFile);
        builder.UseSetting("WebAPI:Claims:EncryptionKeyPath", _documentsKeyFile);
    }

    private async Task InsertIssuerKeyAsync()
    {
        await using var database = Database.Open();
        await database.OpenConnectionAsync();
        var command = await database.CreateCommandAsync();
        command.SetText(@"INSERT INTO SYSOPTS_ROWS (""Name"", ""Value"") VALUES (:name, :value)");
        using (var name = command.CreateParameter())
            name.WithName("name").WithDataType(DbType.String).WithValue("dorbeTixCommunicationAPI_IssuerKey");
        using (var value = command.CreateParameter())
            value.WithName("value").WithDataType(DbType.String).WithValue(IssuerKey);
        await database.ExecuteNonQueryAsync(command);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Database.Dispose();
        File.Delete(_connectionKeyFile);
        File.Delete(_documentsKeyFile);
    }
}
