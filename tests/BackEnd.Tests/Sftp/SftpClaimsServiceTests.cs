/*
 * Drives IClaimsService end to end against a live SFTP server: submitting claims, listing,
 * downloading and archiving response files, and using credentials from the secret manager. Every
 * ClaimsService call builds a fresh service collection, so settings never leak between tests. File
 * names get a GUID suffix so tests that share server folders never match each other's files.
 */
using System.Text.RegularExpressions;
using BackEnd.Tests.Database;
using Claims.SeltaNor.SFTP.Configuration;
using Claims.SeltaNor.SFTP.Extensions;
using Claims.SeltaNor.SFTP.Model;
using LANLADOR.Serialization.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using ZALDEREN.ClaimLifecycle.Abstractions.Claims;
using ZALDEREN.Security.SecretManagement.Database.Extensions;
using ZALDEREN.Security.SecretManagement.Database.Factories;

namespace BackEnd.Tests.Sftp;

/// <summary>
/// The SFTP plug-in against the real sshd, wired as a host wires it: AddSecretManager on the
/// stand-in database, then AddSeltaNorClaimService with its shipped settings file (test folders,
/// organization 1000, the key file beside the program).
/// </summary>
public sealed class SftpClaimsServiceTests : IDisposable
{
    private readonly StandInDatabase _database = new("secrets.sql");

    /// <summary>
    /// The shipped settings name the key file beside the program, so it must exist before any
    /// service reads it; the Lazy in SftpServer writes it once per run.
    /// </summary>
    public SftpClaimsServiceTests() => SftpServer.EnsureKeyFile();

    public void Dispose() => _database.Dispose();

    /// <summary>
    /// When settings are given, a Configured IConfigurator is added after the plug-in's
    /// registrations; Microsoft DI resolves the last registration of a type, so these settings take
    /// effect.
    /// </summary>
    private IClaimsService ClaimsService(ConfigurationSource configuration = null)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSecretManager("tests", _ => _database.ConnectionString);
        services.AddSeltaNorClaimService();
        if (configuration != null)
            services.AddSingleton<IConfigurator>(new Configured(configuration));
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IClaimsService>();
    }

    /// <summary>
    /// Host and organization 1000 match the server and the expected prefix; keyFile lets a test
    /// pass the real key or a path that does not exist.
    /// </summary>
    private static ConfigurationSource Settings(bool useTestFolders, string keyFile) => new()
    {
        SftpOptions = new SftpOptions { Host = "127.0.0.1", SftpCredentials = new SftpCredentialsOptions { OrganizationId = "1000", KeyFile = keyFile } },
        SubmitOptions = new SubmitOptions { UseTestFolders = useTestFolders }
    };

    /// <summary>
    /// Example: Unique("claim") gives "claim-" followed by 32 hex digits, since the N format has no
    /// hyphens.
    /// </summary>
    private static string Unique(string name) => $"{name}-{Guid.NewGuid():N}";

    [Fact]
    public async Task Submit_uploads_a_professional_claim_to_the_medical_test_folder_under_the_organization_prefix()
    {
        var claim = File.ReadAllText(TestData.PathOf("Data/claim-837-professional.x12"));
        var name = Unique("claim");

        // Default settings use test folders, so a professional claim lands in Medical/toEHG/TEST.
        await ClaimsService().SubmitClaimAsync(new ClaimFile(claim, name));

        using var client = SftpServer.Connect();
        var uploaded = client.ListDirectory("Medical/toEHG/TEST").Single(f => f.Name.Contains(name));
        Assert.Matches($@"^Dorbetix\.1000_{name}_\d{{14}}\.837$", uploaded.Name);
        Assert.Equal(claim, client.ReadAllText(uploaded.FullName));
    }

    [Fact]
    public async Task Submit_uploads_a_dental_claim_to_the_rooted_production_folder()
    {
        var claim = File.ReadAllText(TestData.PathOf("Data/claim-837-dental.x12"));
        // The .837 extension is expected to be dropped before the timestamp, hence
        // GetFileNameWithoutExtension in the pattern below.
        var name = Unique("dental") + ".837";

        // With test folders off, the dental claim goes to the root /toEHG rather than a TEST
        // subfolder.
        await ClaimsService(Settings(useTestFolders: false, SftpServer.EnsureKeyFile())).SubmitClaimAsync(new ClaimFile(claim, name));

        using var client = SftpServer.Connect();
        Assert.Single(client.ListDirectory("/toEHG"), f => Regex.IsMatch(f.Name, $@"^Dorbetix\.1000_{Path.GetFileNameWithoutExtension(name)}_\d{{14}}\.837$"));
    }

    [Fact]
    public async Task List_returns_the_files_of_both_response_folders_and_skips_directories()
    {
        var dental = Unique("dental");
        var medical = Unique("medical");
        // One file in the non-medical and one in the medical test response folder; the listing
        // must flag each by IsMedical and leave out done and the dot entries.
        SftpServer.Put($"TEST/fromEHG/{dental}", "277");
        SftpServer.Put($"Medical/fromEHG/TEST/{medical}", "999");

        var listed = (await ClaimsService().ListResponseFilesAsync()).Cast<ResponseDocumentInfo>().ToList();

        Assert.Contains(listed, f => f.FileName == dental && !f.IsMedical);
        Assert.Contains(listed, f => f.FileName == medical && f.IsMedical);
        Assert.DoesNotContain(listed, f => f.FileName is "done" or "." or "..");
    }

    [Fact]
    public async Task Get_downloads_the_files_that_exist_and_reports_the_missing_ones()
    {
        var present = Unique("present");
        SftpServer.Put($"Medical/fromEHG/TEST/{present}", "ISA*response~");
        // The second request leaves IsMedical unset and names a file never uploaded; results are
        // expected in request order.
        IEnumerable<ResponseDocumentInfo> request = [new() { FileName = present, IsMedical = true }, new() { FileName = Unique("missing") }];

        var documents = (await ClaimsService().GetResponseFilesAsync(request)).Cast<ResponseDocument>().ToList();

        Assert.Equal([true, false], documents.Select(d => d.IsMedical));
        Assert.True(documents[0].FileExist);
        Assert.Equal("ISA*response~", documents[0].Document);
        Assert.False(documents[1].FileExist);
        // A missing file is reported with FileExist false and a null Document instead of an
        // exception.
        Assert.Null(documents[1].Document);
    }

    [Fact]
    public async Task Archive_moves_the_files_to_done_and_reports_the_missing_ones()
    {
        var present = Unique("present");
        SftpServer.Put($"Medical/fromEHG/TEST/{present}", "835");
        IEnumerable<ResponseDocumentInfo> request = [new() { FileName = present, IsMedical = true }, new() { FileName = Unique("missing") }];

        var archived = (await ClaimsService().ArchiveResponseFilesAsync(request)).Cast<ArchivedResponseDocument>().ToList();

        Assert.Equal([true, false], archived.Select(a => a.IsMedical));
        Assert.Equal([true, false], archived.Select(a => a.IsArchived));
        Assert.Equal([true, false], archived.Select(a => a.FileExist));
        using var client = SftpServer.Connect();
        Assert.False(client.Exists($"Medical/fromEHG/TEST/{present}"));
        // Archiving moves the file into a done subfolder of its own folder with its content
        // unchanged.
        Assert.Equal("835", client.ReadAllText($"Medical/fromEHG/TEST/done/{present}"));
    }

    [Fact]
    public async Task Credentials_stored_in_the_secret_manager_are_used_before_the_key_file()
    {
        var secrets = new SecretManagementFactory("tests", _database.ConnectionString).GetSecretManagerAsync();
        await secrets.CreateSecretAsync("DXC_SFTP_CRED_USERNAME_KEY", SftpServer.User);
        await secrets.CreateSecretAsync("DXC_SFTP_CRED_PASSWORD_KEY", SftpServer.Password);
        var name = Unique("from-secrets");
        SftpServer.Put($"TEST/fromEHG/{name}", "277");

        // The key file path does not exist, so listing can only succeed with the stored secrets.
        var listed = await ClaimsService(Settings(useTestFolders: true, "/nonexistent/key.pk")).ListResponseFilesAsync();

        Assert.Contains(listed.Cast<ResponseDocumentInfo>(), f => f.FileName == name);
    }
}
