/*
 * Carries out claim transport over SFTP: uploading a claim file, listing response files,
 * downloading them and moving them into an archive folder. Each public method fetches fresh
 * credentials, creates its own client, connects through ConnectToSftpServerAsync, does its work
 * and disconnects. The client and the credentials provider are disposed when the method ends. All
 * remote paths come from ClaimPathProvider. The response operations expect ResponseDocumentInfo
 * items, as returned by ListResponseFilesAsync, whose IsMedical flag selects the folder. Missing
 * remote files are reported in the returned documents rather than thrown.
 */
using System.Net.Sockets;
using Claims.SeltaNor.SFTP.Configuration;
using Claims.SeltaNor.SFTP.Factories;
using Claims.SeltaNor.SFTP.Model;
using Claims.SeltaNor.SFTP.Services;
using ZALDEREN.ClaimLifecycle.Abstractions.Claims;
using ZALDEREN.ClaimLifecycle.Abstractions.Exceptions;
using LANLADOR.Plugin.Abstractions;
using LANLADOR.Serialization.Abstractions;
using Microsoft.Extensions.Logging;
using Renci.SshNet;

namespace Claims.SeltaNor.SFTP;

public class SftpClaimsService : IClaimsService, IPlugin
{
    private readonly SftpClientFactory _sftpClientFactory;
    private readonly ILogger<SftpClaimsService> _logger;
    private readonly ClaimPathProvider _claimPathProvider;
    private readonly IConfigurator _configurator;
    private readonly ISftpCredentialsProviderFactory _sftpCredentialsProviderFactory;

    internal SftpClaimsService(
        SftpClientFactory sftpClientFactory,
        ILogger<SftpClaimsService> logger,
        ClaimPathProvider claimPathProvider, 
        IConfigurator configurator,
        ISftpCredentialsProviderFactory sftpCredentialsProviderFactory)
    {
        _sftpClientFactory = sftpClientFactory;
        _logger = logger;
        _claimPathProvider = claimPathProvider;
        _configurator = configurator;
        _sftpCredentialsProviderFactory = sftpCredentialsProviderFactory;
    }

    public async Task SubmitClaimAsync(IDocument claimDocument, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claimDocument);
        cancellationToken.ThrowIfCancellationRequested();
        // The check is on the runtime object, so an IDocument that does not also implement
        // ISubmitClaimDocument is rejected before any connection is made.
        if (claimDocument is not ISubmitClaimDocument submitClaimDocument)
        {
            throw new ArgumentException("Claim request must be of type ISubmitClaimDocument.",
                nameof(claimDocument));
        }

        // Blank content or a blank name is rejected here, since the name feeds the remote file
        // name and the content becomes the file body.
        if (string.IsNullOrWhiteSpace(submitClaimDocument.Document))
        {
            throw new ArgumentException("Claim request Document cannot be null or empty.", 
                nameof(submitClaimDocument.Document));
        }

        if (string.IsNullOrWhiteSpace(submitClaimDocument.FileName))
        {
            throw new ArgumentException("Claim request file name cannot be null or empty.", 
                nameof(submitClaimDocument.FileName));
        }

        _logger.LogInformation("Submitting claim to SeltaNor SFTP...");

        var sftpHost = _configurator.Configuration.SftpOptions.Host;

        _logger.LogDebug("Connecting to SFTP server {host}...", sftpHost);

        // The provider is created per call, so credentials are fetched again each time. It is
        // disposed when the method returns, after the client's using block has already disposed
        // the client.
        using var credentialsProvider = _sftpCredentialsProviderFactory.CreateSftpCredentialsProvider();
        
        var credentials = await credentialsProvider.GetSftpCredentialsAsync(cancellationToken);
        var client = _sftpClientFactory.Create(sftpHost, credentials.Username, credentials.Password);
        using (client)
        {
            await ConnectToSftpServerAsync(client, cancellationToken);

            _logger.LogDebug("Connected to SFTP server {host}.", sftpHost);

            await UploadDocumentAsync(submitClaimDocument, client, cancellationToken);

            // Disconnect runs only when the upload succeeds. If connecting or uploading throws,
            // the using block still disposes the client.
            client.Disconnect();
        }
    }

    public async Task<IEnumerable<IDocument>> ListResponseFilesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        _logger.LogInformation("Getting response file list from SeltaNor SFTP...");

        var sftpHost = _configurator.Configuration.SftpOptions.Host;

        _logger.LogDebug("Connecting to SFTP server {host}...", sftpHost);
        
        using var credentialsProvider = _sftpCredentialsProviderFactory.CreateSftpCredentialsProvider();
        
        var credentials = await credentialsProvider.GetSftpCredentialsAsync(cancellationToken);
        var client = _sftpClientFactory.Create(sftpHost, credentials.Username, credentials.Password);
        using (client)
        {
            await ConnectToSftpServerAsync(client, cancellationToken);

            _logger.LogDebug("Connected to SFTP server {host}.", sftpHost);

            var filesOnServer = await GetFilesOnServerAsync(client, cancellationToken);

            client.Disconnect();

            _logger.LogInformation("Retrieved {fileCount} files from SFTP server.", filesOnServer.Count);
            return filesOnServer;
        }
    }

    public async Task<IEnumerable<IDocument>> GetResponseFilesAsync(IEnumerable<IDocument> responseDocuments,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(responseDocuments);
        // The test is on the collection's type, not its items. Through covariance a
        // List<ResponseDocumentInfo> passes, but a List<IDocument> fails even when every element
        // is a ResponseDocumentInfo.
        if (responseDocuments is not IEnumerable<ResponseDocumentInfo> responseDocumentsInfo)
        {
            throw new ArgumentException("Response document items must be of type ResponseDocumentInfo.", 
                nameof(responseDocuments));
        }

        // Empty input returns an empty result without fetching credentials or connecting.
        if (!responseDocumentsInfo.Any())
        {
            _logger.LogInformation("No response documents to download.");
            return await Task.FromResult(Enumerable.Empty<IDocument>());
        }

        _logger.LogInformation("Downloading response documents from SeltaNor SFTP...");

        var sftpHost = _configurator.Configuration.SftpOptions.Host;

        _logger.LogDebug("Connecting to SFTP server {host}...", sftpHost);

        using var credentialsProvider = _sftpCredentialsProviderFactory.CreateSftpCredentialsProvider();

        var credentials = await credentialsProvider.GetSftpCredentialsAsync(cancellationToken);
        using var client = _sftpClientFactory.Create(sftpHost, credentials.Username, credentials.Password);
        await ConnectToSftpServerAsync(client, cancellationToken);

        // Select is lazy, so Task.WhenAll enumerates it and starts one download per document on
        // the single connected client. Results keep input order, so result[i] matches the i-th
        // requested document.
        var tasks = responseDocumentsInfo
            .Select(responseDocument => DownloadFileAsync(client, responseDocument, cancellationToken));

        var result = await Task.WhenAll(tasks);

        client.Disconnect();

        return result;
    }
    
    public async Task<IEnumerable<IDocument>> ArchiveResponseFilesAsync(
        IEnumerable<IDocument> responseDocuments, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(responseDocuments);
        
        // The same collection-type rule as in GetResponseFilesAsync applies here.
        if (responseDocuments is not IEnumerable<ResponseDocumentInfo> responseDocumentsInfo)
        {
            throw new ArgumentException("Response document items must be of type ResponseDocumentInfo.", 
                nameof(responseDocuments));
        }

        if (!responseDocumentsInfo.Any())
        {
            _logger.LogInformation("No response documents to archive.");
            return await Task.FromResult(Enumerable.Empty<IDocument>());
        }

        _logger.LogInformation("Archiving response documents from SeltaNor SFTP...");

        var sftpHost = _configurator.Configuration.SftpOptions.Host;

        _logger.LogDebug("Connecting to SFTP server {host}...", sftpHost);

        using var credentialsProvider = _sftpCredentialsProviderFactory.CreateSftpCredentialsProvider();

        var credentials = await credentialsProvider.GetSftpCredentialsAsync(cancellationToken);
        using var client = _sftpClientFactory.Create(sftpHost, credentials.Username, credentials.Password);
        
        await ConnectToSftpServerAsync(client, cancellationToken);

        // As with downloads, every archive operation is started on one client and the results keep
        // input order. A missing file yields an entry with FileExist false instead of an
        // exception.
        var tasks = responseDocumentsInfo
            .Select(responseDocument => ArchiveFileAsync(client, responseDocument, cancellationToken));

        var result = await Task.WhenAll(tasks);

        client.Disconnect();

        return result;
    }

    /// <summary>
    /// Only a SocketException is turned into a ClaimsException with a user-facing message. Any
    /// other exception type propagates unchanged.
    /// </summary>
    private async Task ConnectToSftpServerAsync(ISftpClient client, CancellationToken cancellationToken)
    {
        try
        {
            await client.ConnectAsync(cancellationToken);
            _logger.LogDebug("Connected to SFTP server {host}.", client.ConnectionInfo.Host);
        }
        catch (SocketException exception)
        {
            _logger.LogError("{message}", exception.Message);
            throw new ClaimsException(
                "An error occurred while communicating with the clearing house. Please try again later.",
                exception);
        }
    }

    private async Task UploadDocumentAsync(ISubmitClaimDocument submitClaimRequest, 
        ISftpClient client, CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream();

        // StreamWriter encodes as UTF-8 by default, so the uploaded file holds the UTF-8 bytes of
        // Document.
        var writer = new StreamWriter(stream);
        await using (writer)
        {
            await writer.WriteAsync(submitClaimRequest.Document);
            await writer.FlushAsync(cancellationToken);
            stream.Position = 0;
        }

        _logger.LogDebug("Uploading claim document to SFTP server...");

        var remotePath = _claimPathProvider.GetRemoteUploadPath(submitClaimRequest);
        // Disposing the StreamWriter also disposes the MemoryStream it wraps. The bytes are
        // therefore copied out with ToArray, which still works after disposal, into a new open
        // stream for the upload.
        var ms = new MemoryStream(stream.ToArray());
        await using (ms)
        {
            client.UploadFile(ms, remotePath);
        }

        _logger.LogInformation("Claim document uploaded to SFTP server.");
    }

    private async Task<List<ResponseDocumentInfo>> GetFilesOnServerAsync(ISftpClient client,
        CancellationToken cancellationToken)
    {
        var filesOnServer = new List<ResponseDocumentInfo>();
        
        // Each entry pairs a folder with the IsMedical flag stored on files found there. The
        // general folder is listed first, then the medical one.
        var downloadDirectories = new[]
        {
            new KeyValuePair<string, bool>(_claimPathProvider.GetDownloadDirectory(), false),
            new KeyValuePair<string, bool>(_claimPathProvider.GetDownloadDirectory(true), true), 
        };

        foreach (var directory in downloadDirectories)
        {
            // Loop through all the files for all the directories.
            await foreach (var item in client.ListDirectoryAsync(directory.Key, cancellationToken))
            {
                // Directory entries, such as the archive folder and any "." or ".." entries the
                // server returns, are skipped so that only files are reported.
                if (item.IsDirectory) continue;
                
                // Keep track of which file based on the directory.
                filesOnServer.Add(new ResponseDocumentInfo
                {
                    FileName = item.Name,
                    IsMedical = directory.Value
                });
            }
        }
        
        return filesOnServer;
    }

    private async Task<ResponseDocument> DownloadFileAsync(ISftpClient client,
        ResponseDocumentInfo responseDocument, CancellationToken cancellationToken)
    {
        var remotePath = _claimPathProvider.GetRemotePath(responseDocument);

        // A file removed since it was listed is reported with FileExist false instead of throwing,
        // so one missing file does not fault the Task.WhenAll in GetResponseFilesAsync.
        if (!client.Exists(remotePath))
        {
            _logger.LogWarning("Response document {remotePath} does not exist.", remotePath);
            return new ResponseDocument
            {
                FileName = responseDocument.FileName,
                IsMedical = responseDocument.IsMedical,
                FileExist = false
            };
        }

        using var stream = new MemoryStream();
        using var reader = new StreamReader(stream);
        
        _logger.LogDebug("Downloading response document {remotePath}...", remotePath);

        client.DownloadFile(remotePath, stream);
        
        // Writing leaves the stream positioned at the end of the data, so it is rewound before
        // reading; otherwise the reader would return an empty string.
        stream.Position = 0;
        var document = await reader.ReadToEndAsync(cancellationToken);
        
        _logger.LogInformation("Downloaded response document {remotePath}.", remotePath);

        return new ResponseDocument
        {
            FileName = responseDocument.FileName,
            IsMedical = responseDocument.IsMedical,
            Document = document
        };
    }
    
    private async Task<ArchivedResponseDocument> ArchiveFileAsync(ISftpClient client, 
        ResponseDocumentInfo responseDocument, CancellationToken cancellationToken)
    {
        var remotePath = _claimPathProvider.GetRemotePath(responseDocument);
        
        if (!client.Exists(remotePath))
        {
            _logger.LogWarning("Response document {remotePath} does not exist.", remotePath);
            return new ArchivedResponseDocument()
            {
                FileName = responseDocument.FileName,
                IsMedical = responseDocument.IsMedical,
                FileExist = false,
                IsArchived = false
            };
        }

        _logger.LogDebug("Archiving response document {remotePath}...", remotePath);

        var archivePath = _claimPathProvider.GetArchivePath(remotePath);
        
        // An existing archived copy with the same name is deleted first, so the rename has no
        // existing target to collide with.
        if (client.Exists(archivePath))
        {
            await client.DeleteFileAsync(archivePath, cancellationToken);
        }

        // The rename moves the file into the archive subfolder, and since listing skips
        // directories, ListResponseFilesAsync no longer reports it.
        await client.RenameFileAsync(remotePath, archivePath, cancellationToken);

        _logger.LogInformation("Downloaded response document {remotePath}.", remotePath);

        // FileExist and IsArchived are not set here, so they keep whatever defaults
        // ArchivedResponseDocument gives them.
        return new ArchivedResponseDocument()
        {
            FileName = responseDocument.FileName,
            IsMedical = responseDocument.IsMedical,
        };
    }
}
