using LANLADOR.Serialization.Abstractions;

namespace Claims.SeltaNor.SFTP.Model;

/// <summary>
/// A response file of the clearing house and whether it lies in the medical folder.
/// </summary>
public class ResponseDocumentInfo : IDocument
{
    public string FileName { get; set; }
    public bool IsMedical { get; set; }

    public virtual string AsString() => FileName;
}

/// <summary>
/// A downloaded response file; a file that was not found has FileExist false and no Document.
/// </summary>
public class ResponseDocument : ResponseDocumentInfo
{
    public string Document { get; set; }
    public bool FileExist { get; set; } = true;

    public override string AsString() => Document;
}

/// <summary>
/// A response file moved to the archive folder; one that was not found is not archived.
/// </summary>
public class ArchivedResponseDocument : ResponseDocument
{
    public bool IsArchived { get; set; } = true;
}
