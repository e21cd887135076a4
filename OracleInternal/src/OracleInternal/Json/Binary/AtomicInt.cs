/*
 * Mutable int holder that Ohash uses to hand back a UTF-8 length.
 */
namespace OracleInternal.Json.Binary
{
    internal class AtomicInt
    {
      private int m_value;

      public int Value
      {
        get { return this.m_value; }
        set { this.m_value = value; }
      }
    }
}
