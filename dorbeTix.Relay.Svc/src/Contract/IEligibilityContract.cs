namespace dorbeTix.Relay.Svc.Contract;

using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Defines the <see cref="IEligibilityContract" />.
/// </summary>
[ServiceContract]
public interface IEligibilityContract
{
    /// <summary>
    /// The LookupAsync.
    /// </summary>
    /// <param name="message">The message<see cref="string"/>.</param>
    /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/>.</param>
    /// <returns>The <see cref="Task{string}"/>.</returns>
    [OperationContract]
    Task<string> LookupAsync(string message, CancellationToken cancellationToken = default);
}
