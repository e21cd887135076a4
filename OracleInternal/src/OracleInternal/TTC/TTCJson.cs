/*
 * Adds nothing of its own; all of its behaviour is inherited from TTCBlob.
 */
#nullable disable
namespace OracleInternal.TTC
{
  internal class TTCJson : TTCBlob
  {
    internal TTCJson(MarshallingEngine mEngine) : base(mEngine)
    {
    }
  }
}
