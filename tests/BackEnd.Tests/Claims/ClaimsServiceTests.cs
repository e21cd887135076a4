/*
 * Drives the claims service's own Program through ClaimsServiceHost and checks its answers, the
 * files it leaves on the SFTP server and what it hands back. Documents go in and come out
 * encrypted with the host's DocumentsSalt, or with the CLAIMS_ENCRYPTION_KEY secret once one is
 * stored in the host's database. The class sits in the SOAP fixture's collection so that the
 * eligibility lookup has an endpoint to reach.
 */
using System.Net;
using System.Net.Http.Json;
using BackEnd.Tests.Relay;
using BackEnd.Tests.Sftp;
using Claims.SeltaNor.SFTP.Model;
using LANLADOR.Security.Cryptography.Decryption.Basic;
using LANLADOR.Security.Cryptography.Encryption.Basic;
using ZALDEREN.Security.SecretManagement.Database.Factories;

namespace BackEnd.Tests.Claims;

[Collection(SeltaNorSoapFixture.Collection)]
public sealed class ClaimsServiceTests : IDisposable
{
    /// <summary>
    /// Route prefix for organisation 1000; each claims call appends its own action to it.
    /// </summary>
    private const string Org = "api/Claims/1.0/org/1000/";
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own host, database
    /// and key files, and Dispose removes them afterwards.
    /// </summary>
    private readonly ClaimsServiceHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// A GUID suffix lets the Single and Contains lookups below match only this test's file, even
    /// when other files are still in the same folder.
    /// </summary>
    private static string Unique(string name) => $"{name}-{Guid.NewGuid():N}";

    /// <summary>
    /// Encrypts a document the way a client would send it, so that the service has to decrypt it
    /// with the same salt.
    /// </summary>
    private static string Encrypt(string text, string salt)
    {
        using var encryptor = new StringEncryptor { Salt = salt };
        return encryptor.Encrypt(text);
    }

    private static string Decrypt(string text, string salt)
    {
        using var decryptor = new RawStringDecryptor { Salt = salt };
        return decryptor.Decrypt(text);
    }

    [Fact]
    public async Task Claims_calls_without_a_token_are_unauthorized()
    {
        // Built with CreateClient rather than CreateAuthorizedClient, so no bearer token is sent.
        var response = await _host.CreateClient().GetAsync(Org + "response/list");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task A_submitted_claim_is_decrypted_with_the_salt_and_uploaded()
    {
        var claim = File.ReadAllText(TestData.PathOf("Data/claim-837-professional.x12"));
        var name = Unique("claim");

        var response = await _host.CreateAuthorizedClient().PostAsJsonAsync(Org + "submit", new { Document = Encrypt(claim, _host.DocumentsSalt), FileName = name });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var sftp = SftpServer.Connect();
        // Single fails if no uploaded name, or more than one, contains this test's name.
        var uploaded = sftp.ListDirectory("Medical/toEHG/TEST").Single(f => f.Name.Contains(name));
        Assert.Equal(claim, sftp.ReadAllText(uploaded.FullName));
    }

    [Fact]
    public async Task A_submission_without_a_document_or_file_name_is_a_bad_request()
    {
        var client = _host.CreateAuthorizedClient();

        var noDocument = await client.PostAsJsonAsync(Org + "submit", new { Document = "", FileName = "claim" });
        // A FileName of only whitespace is expected to count as missing, just as an empty Document
        // does.
        var noFileName = await client.PostAsJsonAsync(Org + "submit", new { Document = "abc", FileName = " " });

        Assert.Equal(HttpStatusCode.BadRequest, noDocument.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, noFileName.StatusCode);
    }

    [Fact]
    public async Task Response_files_are_listed_and_come_back_encrypted_with_the_salt()
    {
        var name = Unique("response");
        SftpServer.Put($"Medical/fromEHG/TEST/{name}", "ISA*999~");
        var client = _host.CreateAuthorizedClient();

        var listed = await client.GetFromJsonAsync<List<ResponseDocument>>(Org + "response/list");
        // The second name has no file behind it; the test expects it to come back as a second
        // entry with FileExist false rather than failing the whole call.
        var fetched = await client.PostAsJsonAsync(Org + "response", new[] { new { FileName = name, IsMedical = true }, new { FileName = Unique("missing"), IsMedical = true } });

        Assert.Contains(listed!, f => f.FileName == name && f.IsMedical);
        var documents = await fetched.Content.ReadFromJsonAsync<List<ResponseDocument>>();
        Assert.Equal("ISA*999~", Decrypt(documents![0].Document, _host.DocumentsSalt));
        Assert.False(documents[1].FileExist);
    }

    [Fact]
    public async Task Archiving_answers_207_when_some_files_could_not_be_archived()
    {
        var name = Unique("response");
        // This file sits under TEST/fromEHG, without the Medical prefix, and archiving is expected
        // to move it into that folder's done subfolder.
        SftpServer.Put($"TEST/fromEHG/{name}", "ISA*277~");

        var response = await _host.CreateAuthorizedClient().PostAsJsonAsync(Org + "response/archive", new[] { new { FileName = name }, new { FileName = Unique("missing") } });

        // One of the two files exists, so the service answers 207, with IsArchived given per file
        // in request order: true, then false.
        Assert.Equal(HttpStatusCode.MultiStatus, response.StatusCode);
        var archived = await response.Content.ReadFromJsonAsync<List<ArchivedResponseDocument>>();
        Assert.Equal([true, false], archived!.Select(a => a.IsArchived));
        using var sftp = SftpServer.Connect();
        Assert.True(sftp.Exists($"TEST/fromEHG/done/{name}"));
    }

    [Fact]
    public async Task With_CLAIMS_ENCRYPTION_KEY_stored_the_documents_are_salted_with_that_secret()
    {
        const string salt = "claims-encryption-key-32-bytes!!";
        // The secret goes into the host's own database under the app name "tests"; the decrypt
        // below then uses this salt instead of DocumentsSalt.
        await new SecretManagementFactory("tests", _host.Database.ConnectionString).GetSecretManagerAsync().CreateSecretAsync("CLAIMS_ENCRYPTION_KEY", salt);
        var name = Unique("response");
        SftpServer.Put($"TEST/fromEHG/{name}", "ISA*277~");

        var fetched = await _host.CreateAuthorizedClient().PostAsJsonAsync(Org + "response", new[] { new { FileName = name } });

        var documents = await fetched.Content.ReadFromJsonAsync<List<ResponseDocument>>();
        Assert.Equal("ISA*277~", Decrypt(documents![0].Document, salt));
    }

    [Fact]
    public async Task Eligibility_is_looked_up_at_the_clearing_house()
    {
        // The form carries the 270 text as a field name with an empty value, posted without a
        // token; the 271 comes back from the SOAP fixture.
        var response = await _host.CreateClient().PostAsync("api/1.0/eligibility/Lookup", new FormUrlEncodedContent([new(TestData.Eligibility270, "")]));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("ST*271*0001*005010X279A1~", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_Swagger_UI_opens_in_Development()
    {
        var client = _host.CreateClient();

        // WebApplicationFactory runs the host in the Development environment, which is where the
        // Swagger UI opens.
        var page = await client.GetAsync("swagger/index.html");
        var document = await client.GetStringAsync("swagger/v1/swagger.json");

        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("/submit", document);
    }
}
