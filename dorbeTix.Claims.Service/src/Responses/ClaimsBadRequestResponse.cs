namespace dorbeTix.Claims.Service.Responses;

/// <summary>
/// Represents a response indicating a request that returned an unexpected error.
/// </summary>
public class ClaimsBadRequestResponse : ResponseBase
{
    /// <summary>
    /// Text describing the error returned to the client.
    /// </summary>
    public string? Message { get; set; }
}
