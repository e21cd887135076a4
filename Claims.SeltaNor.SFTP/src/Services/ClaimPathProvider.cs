/*
 * Builds each remote SFTP path the claims service uses: upload paths for outbound claims, folders
 * and paths for listing and downloading responses, and archive paths. The folder is chosen by
 * UseTestFolders and a medical flag. On upload, that flag comes from the resolved claim type, and
 * on download it comes from the folder a file was listed in. Upload names combine a fixed prefix,
 * the organization ID, the caller's file name and a timestamp from DateTimeStampProvider.
 * Configuration is read on every call, not cached.
 */
using Claims.SeltaNor.SFTP.Configuration;
using Claims.SeltaNor.SFTP.Enum;
using Claims.SeltaNor.SFTP.Helpers;
using Claims.SeltaNor.SFTP.Model;

namespace Claims.SeltaNor.SFTP.Services;

internal class ClaimPathProvider
{
    private readonly IConfigurator _configurator;
    private readonly ClaimTypeResolver _claimTypeResolver;
    private readonly DateTimeStampProvider _dateTimeStampProvider;

    public ClaimPathProvider(
        IConfigurator configurator,
        ClaimTypeResolver claimTypeResolver,
        DateTimeStampProvider dateTimeStampProvider)
    {
        _configurator = configurator;
        _claimTypeResolver = claimTypeResolver;
        _dateTimeStampProvider = dateTimeStampProvider;
    }

    public virtual string GetRemoteUploadPath(ISubmitClaimDocument submitClaimRequest)
    {
        // The directory depends on the claim content through its resolved type, while the file
        // name depends on the caller's FileName and configuration, so the two are computed
        // separately and joined.
        var path = GetUploadDirectory(submitClaimRequest.Document);
        var fileName = GetUploadFileName(submitClaimRequest);

        return Path.Combine(path, fileName);
    }

    public virtual string GetDownloadDirectory(bool forMedical = false)
    {
        // Returns the same folders that GetRemotePath uses, so names listed from these directories
        // can be found again for download and archiving.
        var useTestFolders = _configurator.Configuration.SubmitOptions.UseTestFolders;

        if (useTestFolders)
        {
            if (!forMedical)
            {
                return Constants.TestFromFolder;
            }

            return Constants.TestMedicalFromFolder;
        }

        if (!forMedical)
        {
            return Constants.ProdFromFolder;
        }

        return Constants.ProdMedicalFromFolder;
    }

    /// <summary>
    /// For example, organization 42, file "claim" and stamp 20240101120000 give
    /// "Dorbetix.42_claim_20240101120000.837".
    /// </summary>
    internal string GetUploadFileName(ISubmitClaimDocument submitClaimRequest)
    {
        var senderId = _configurator.Configuration.SftpOptions.SftpCredentials.OrganizationId;
        var fileName = submitClaimRequest.FileName;

        // The remote file name is prefixed with an interchange control number built from the
        // Organization ID, so the outbound file name becomes "Dorbetix.OrganizationId_filename.837".
        var icn = $"{Constants.FilePrefix}{senderId}";

        // A name that already carries the prefix is left alone, so passing in a name built earlier
        // does not double the prefix.
        if (!fileName.StartsWith(icn))
        {
            fileName = $"{icn}_{fileName}";
        }

        // Enforce file extension "(.837)" for service transport services.
        if (Path.GetExtension(fileName) != Constants.FileExtension)
        {
            // Path.GetExtension takes the text after the last dot, so "Dorbetix.42_x.txt" has
            // ".txt" and becomes "Dorbetix.42_x.txt.837". In "Dorbetix.42_claim" the extension is
            // ".42_claim", so it gets the suffix as well.
            fileName += Constants.FileExtension;
        }

        // Append date suffix while maintaining unique name and file extension for service transport.
        var dateTimeStamp = _dateTimeStampProvider.GetDateTimeStamp();
        // After the previous step the extension is always ".837", so the stamp goes just before
        // it: "Dorbetix.42_x.txt.837" becomes "Dorbetix.42_x.txt_20240101120000.837".
        fileName = $"{Path.GetFileNameWithoutExtension(fileName)}_{dateTimeStamp}{Path.GetExtension(fileName)}";

        return fileName;
    }
    
    internal string GetUploadDirectory(string document)
    {
        var useTestFolders = _configurator.Configuration.SubmitOptions.UseTestFolders;
        var claimType = _claimTypeResolver.GetClaimFileType(document);
        var isMedical = IsMedicalType(claimType);

        // The claim type picks the medical or general tree, and UseTestFolders then picks the test
        // or production folder within it.
        var remotePath
            = isMedical
                ? useTestFolders ? Constants.TestMedicalToFolder : Constants.ProdMedicalToFolder
                : useTestFolders ? Constants.TestToFolder : Constants.ProdToFolder;

        return remotePath;
    }

    internal bool IsMedicalType(ClaimType claimType)
    {
        var medicalMessageTypeOnly = _configurator.Configuration.SubmitOptions.MedicalMessageTypeOnly;
        // Dental claims go to the medical folders only when MedicalMessageTypeOnly is set. Every
        // other non-medical type goes to the general folders.
        return claimType == ClaimType.MedicalClaims
               || (claimType == ClaimType.DentalClaims && medicalMessageTypeOnly);
    }

    /// <summary>
    /// Must pick the same folder as GetDownloadDirectory for the same IsMedical value, because the
    /// names passed here come from listing those directories.
    /// </summary>
    public string GetRemotePath(ResponseDocumentInfo responseDocument)
    {
        var useTestFolders = _configurator.Configuration.SubmitOptions.UseTestFolders;

        if (responseDocument.IsMedical)
        {
            return !useTestFolders
                ? Path.Combine(Constants.ProdMedicalFromFolder, responseDocument.FileName)
                : Path.Combine(Constants.TestMedicalFromFolder, responseDocument.FileName);
        }
        
        return !useTestFolders
            ? Path.Combine(Constants.ProdFromFolder, responseDocument.FileName)
            : Path.Combine(Constants.TestFromFolder, responseDocument.FileName);
    }
    
    public string GetArchivePath(string remotePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(remotePath);

        // For example, "/fromEHG/r1.txt" gives the directory "/fromEHG" and the archive path
        // "/fromEHG/done/r1.txt" where '/' is the separator. A bare name such as "r1.txt" has an
        // empty directory and is rejected below.
        var directoryName = Path.GetDirectoryName(remotePath);

        if (string.IsNullOrWhiteSpace(directoryName))
        {
            throw new ArgumentException(
                $"The {nameof(remotePath)} '{remotePath}' does not include a valid directory name.",
                nameof(remotePath));
        }

        var fileName = Path.GetFileName(remotePath);

        return Path.Combine(directoryName, Constants.ArchiveFolder, fileName);
    }
}
