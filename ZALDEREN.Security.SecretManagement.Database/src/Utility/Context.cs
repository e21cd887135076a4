namespace ZALDEREN.Security.SecretManagement.Database.Utility;

/// <summary>
/// The calling application, recorded as the creator of each secret version it writes.
/// </summary>
internal sealed class Context
{
    public string AppIdentifier { get; set; }
}
