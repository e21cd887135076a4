/*
 * Empty marker interface through which Program dispatches parsed verbs.
 */
using CommandLine;

namespace Endpoint.SeltaNor.SOAP.XML.KeyGen.Verbs
{
    internal interface IVerb
    {
    }
}
