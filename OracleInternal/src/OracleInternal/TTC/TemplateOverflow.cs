/*
 * Holds one template overflow update: a template id, the overflow bytes, a completeness flag and a
 * signature. DatabaseSessionState.Update reads the first three.
 */
using System.Numerics;

#nullable disable
namespace OracleInternal.TTC;

internal class TemplateOverflow
{
  internal BigInteger m_templateId;
  internal byte[] m_overflow;
  internal bool m_bComplete;
  internal BigInteger m_overflowSignature;

  internal TemplateOverflow(
    BigInteger templateId,
    byte[] overflow,
    bool complete,
    BigInteger overflowSignature)
  {
    this.m_templateId = templateId;
    this.m_overflow = overflow;
    this.m_bComplete = complete;
    this.m_overflowSignature = overflowSignature;
  }
}
