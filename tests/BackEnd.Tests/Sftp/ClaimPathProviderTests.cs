/*
 * Tests ClaimPathProvider built for organization 42: upload file names, the upload folder chosen
 * for a dental claim, and the archive path derived from a response file's remote path.
 */
using Claims.SeltaNor.SFTP.Configuration;
using Claims.SeltaNor.SFTP.Helpers;
using Claims.SeltaNor.SFTP.Model;
using Claims.SeltaNor.SFTP.Services;

namespace BackEnd.Tests.Sftp;

public class ClaimPathProviderTests
{
    private static ClaimPathProvider Provider(bool medicalMessageTypeOnly = false) => new(
        new Configured(new ConfigurationSource
        {
            SftpOptions = new SftpOptions { SftpCredentials = new SftpCredentialsOptions { OrganizationId = "42" } },
            SubmitOptions = new SubmitOptions { MedicalMessageTypeOnly = medicalMessageTypeOnly }
        }),
        new ClaimTypeResolver(),
        new DateTimeStampProvider());

    [Fact]
    public void The_file_name_gets_the_organization_prefix_once_and_the_837_extension()
    {
        var provider = Provider();

        // Expected form is prefix, organization, underscore, name, a 14-digit timestamp and .837;
        // a name already carrying prefix and .837 is not doubled, while a .txt extension stays
        // inside the name.
        Assert.Matches(@"^Dorbetix\.42_claim_\d{14}\.837$", provider.GetUploadFileName(new ClaimFile("", "claim")));
        Assert.Matches(@"^Dorbetix\.42_claim_\d{14}\.837$", provider.GetUploadFileName(new ClaimFile("", "Dorbetix.42_claim.837")));
        Assert.Matches(@"^Dorbetix\.42_claim\.txt_\d{14}\.837$", provider.GetUploadFileName(new ClaimFile("", "claim.txt")));
    }

    [Fact]
    public void Dental_claims_go_to_the_medical_folder_only_when_medical_message_type_only_is_set()
    {
        var dental = File.ReadAllText(TestData.PathOf("Data/claim-837-dental.x12"));

        // Without MedicalMessageTypeOnly the dental claim goes to the rooted /toEHG/; with it, to
        // /Medical/toEHG/.
        Assert.Equal("/toEHG/", Provider().GetUploadDirectory(dental));
        Assert.Equal("/Medical/toEHG/", Provider(medicalMessageTypeOnly: true).GetUploadDirectory(dental));
    }

    [Fact]
    public void The_archive_path_is_the_done_folder_beside_the_file_and_a_bare_file_name_is_rejected()
    {
        var provider = Provider();

        Assert.Equal("/Medical/fromEHG/done/a.999", provider.GetArchivePath(provider.GetRemotePath(new ResponseDocumentInfo { FileName = "a.999", IsMedical = true })));
        // A bare file name has no folder to put done under, so it throws ArgumentException.
        Assert.Throws<ArgumentException>(() => provider.GetArchivePath("a.999"));
    }
}
