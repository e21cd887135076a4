using LANLADOR.Serialization.Abstractions;

namespace Claims.SeltaNor.SFTP.Model;

/// <summary>
/// A claim file to upload: the 837 text and the name it is sent under.
/// </summary>
public interface ISubmitClaimDocument : IDocument
{
    string Document { get; }
    string FileName { get; }
}
