/*
 * Runs one parsed verb; the in modifier lets broader commands serve narrower verbs.
 */
using dorbeTix.Claims.Service.ConnString.Gen.Verbs;

namespace dorbeTix.Claims.Service.ConnString.Gen.Commands;

internal interface ICommand<in T> where T : IVerb 
{
    Task ExecuteAsync(T verb, CancellationToken cancellationToken);    
}
