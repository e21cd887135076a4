/*
 * Asynchronous handler for one parsed verb; because T is contravariant, an ICommand<IVerb> can be
 * used wherever a handler for a specific verb is expected.
 */
using Claims.SeltaNor.SFTP.KeyGen.Verbs;

using System.Threading;
using System.Threading.Tasks;

namespace Claims.SeltaNor.SFTP.KeyGen.Commands
{
    internal interface ICommand<in T> where T : IVerb
    {
        Task ExecuteAsync(T verb, CancellationToken cancellationToken);
    }

}
