/*
 * Tracks a session's state signatures, its template id and its overflow bytes, which are one full
 * overflow plus the deltas received after it. Update applies each incoming TemplateOverflow, and
 * Copy produces an independent snapshot.
 */
using System;
using System.Collections;
using System.Numerics;
using System.Text;

#nullable disable
namespace OracleInternal.TTC;

internal class DatabaseSessionState
{
  internal StateSignatures m_stateSignatures;
  internal BigInteger m_templateId;
  internal byte[] m_fullOverflow;
  internal ArrayList m_deltaOverflows;

  internal DatabaseSessionState()
  {
    this.m_stateSignatures = (StateSignatures) null;
    this.m_templateId = new BigInteger(0);
    this.m_fullOverflow = (byte[]) null;
    this.m_deltaOverflows = new ArrayList();
  }

  /// <summary>
  /// m_stateSignatures must be set, because its Copy is called here. Byte arrays are duplicated so
  /// later changes to the original do not reach the copy. An empty full overflow stays null, and
  /// null or empty delta entries are dropped.
  /// </summary>
  internal DatabaseSessionState Copy()
  {
    DatabaseSessionState databaseSessionState = new DatabaseSessionState();
    databaseSessionState.m_stateSignatures = this.m_stateSignatures.Copy();
    databaseSessionState.m_templateId = this.m_templateId;
    if (this.m_fullOverflow != null && this.m_fullOverflow.Length != 0)
    {
      databaseSessionState.m_fullOverflow = new byte[this.m_fullOverflow.Length];
      Array.Copy((Array) this.m_fullOverflow, 0, (Array) databaseSessionState.m_fullOverflow, 0, this.m_fullOverflow.Length);
    }
    databaseSessionState.m_deltaOverflows = new ArrayList();
    for (int index = 0; index < this.m_deltaOverflows.Count; ++index)
    {
      if (this.m_deltaOverflows[index] != null && ((byte[]) this.m_deltaOverflows[index]).Length != 0)
      {
        byte[] deltaOverflow = (byte[]) this.m_deltaOverflows[index];
        byte[] destinationArray = new byte[deltaOverflow.Length];
        Array.Copy((Array) deltaOverflow, 0, (Array) destinationArray, 0, deltaOverflow.Length);
        databaseSessionState.m_deltaOverflows.Add((object) destinationArray);
      }
    }
    return databaseSessionState;
  }

  /// <summary>
  /// The signatures are replaced on every call, even when templateOverflow is null. Complete with
  /// bytes replaces the full overflow and clears the deltas. Incomplete with bytes appends a delta,
  /// but only if a full overflow exists. Complete with no bytes clears both. Incomplete with no
  /// bytes changes nothing.
  /// </summary>
  internal void Update(StateSignatures stateSignatures, TemplateOverflow templateOverflow)
  {
    this.m_stateSignatures = stateSignatures;
    if (templateOverflow == null)
      return;
    // Only a positive id replaces the stored one, so an id of 0 keeps the previous template.
    if (templateOverflow.m_templateId > new BigInteger(0L))
      this.m_templateId = templateOverflow.m_templateId;
    byte[] overflow = templateOverflow.m_overflow;
    bool bComplete = templateOverflow.m_bComplete;
    if (bComplete && overflow != null)
    {
      this.m_fullOverflow = overflow;
      this.m_deltaOverflows = new ArrayList();
    }
    else if (!bComplete && overflow != null)
    {
      if (this.m_fullOverflow == null)
        return;
      this.m_deltaOverflows.Add((object) overflow);
    }
    else
    {
      if (!bComplete || overflow != null)
        return;
      this.m_fullOverflow = (byte[]) null;
      this.m_deltaOverflows = new ArrayList();
    }
  }

  internal string toString()
  {
    // The full overflow is reported as 1 or 0, and the deltas only by their count.
    return new StringBuilder().Append("DatabaseSessionState[StateSignatures=").Append((object) this.m_stateSignatures).Append(", TemplateID=").Append((object) this.m_templateId).Append(", Full-overflow: ").Append(this.m_fullOverflow != null ? 1 : 0).Append(", Delta-overflow: ").Append(this.m_deltaOverflows.Count).Append("]").ToString();
  }
}
