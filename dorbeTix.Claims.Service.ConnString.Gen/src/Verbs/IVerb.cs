/*
 * An empty marker interface: it declares no members to implement.
 */
namespace dorbeTix.Claims.Service.ConnString.Gen.Verbs
{
    internal interface IVerb
    {
    }
}
