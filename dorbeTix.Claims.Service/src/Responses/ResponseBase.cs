namespace dorbeTix.Claims.Service.Responses;

/// <summary>
/// A base class for response objects.
/// </summary>
public class ResponseBase
{
    /// <summary>
    /// Empty base shared by response types.
    /// </summary>
    public ResponseBase ()
    {
    }
}
