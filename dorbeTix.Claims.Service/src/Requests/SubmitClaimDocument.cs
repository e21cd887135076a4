using Claims.SeltaNor.SFTP.Model;

namespace dorbeTix.Claims.Service.Requests;

/// <summary>
/// A claim file posted by a client: the 837, encrypted with the service's salt, and its file name.
/// </summary>
public class SubmitClaimDocument : ISubmitClaimDocument
{
    public string Document { get; set; }

    public string FileName { get; set; }

    public string AsString() => Document;
}
