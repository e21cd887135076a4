namespace ZALDEREN.ClaimLifecycle.Abstractions.Exceptions;

/// <summary>
/// A claims operation failed in a way the caller can report, such as an unreachable clearing house.
/// </summary>
public class ClaimsException : Exception
{
    public ClaimsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
