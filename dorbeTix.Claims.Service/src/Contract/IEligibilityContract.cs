using System.ServiceModel;

namespace dorbeTix.Claims.Service.Contract;

/// <summary>
/// Looks up eligibility: a 270 in, the 271 out, as text.
/// </summary>
[ServiceContract]
public interface IEligibilityContract
{
    [OperationContract]
    Task<string> LookupAsync(string message, CancellationToken cancellationToken = default);
}
