/*
 * Writes a piggyback TTC function, with code 164, that carries a session state template: signature
 * flags, client and server signatures, a version, the template id and an optional overflow byte
 * array. Write reads all of these from a DatabaseSessionState. It writes nothing at all when there
 * is neither a template id nor overflow data.
 */
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.Network;
using OracleInternal.ServiceObjects;

using System;

#nullable disable
namespace OracleInternal.TTC
{
  internal class TTCSessionTemplate : TTCFunction
  {
    internal TTCSessionTemplate(MarshallingEngine mEngine)
      : base(mEngine, 164, (byte) 0)
    {
      m_ttcCode = 17;
    }

    internal void Write(DatabaseSessionState dbSessionState)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.NetC, OracleTraceClassName.TTCClose, OracleTraceFuncName.Write, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
      try
      {
        // Early return before WriteFunctionHeader: with template id 0 and a null or empty
        // overflow, no bytes, not even a header, are added to the outgoing buffer.
        if (dbSessionState.m_templateId == 0L && (dbSessionState.m_fullOverflow == null || dbSessionState.m_fullOverflow.Length == 0))
          return;
        WriteFunctionHeader();
        // The SIG_FLAGS_OVERFLOW_FULL bit is masked out of the copy sent on the wire; the flags
        // stored in the session state are left as they are.
        long m_signatureFlags = dbSessionState.m_stateSignatures.m_signatureFlags & ~OracleFailoverMgrImpl.SIG_FLAGS_OVERFLOW_FULL;
        m_marshallingEngine.MarshalUB8ForAC((ulong) m_signatureFlags);
        m_marshallingEngine.MarshalUB8ForAC((ulong) dbSessionState.m_stateSignatures.m_clientSignature);
        m_marshallingEngine.MarshalUB8ForAC((ulong) dbSessionState.m_stateSignatures.m_serverSignature);
        m_marshallingEngine.MarshalUB4(dbSessionState.m_stateSignatures.m_version);
        m_marshallingEngine.MarshalUB8ForAC((ulong) dbSessionState.m_templateId);
        // A pointer marker followed by a constant count of 1 precedes the overflow, which is
        // written either as its length plus raw bytes or as a null pointer with length 0.
        m_marshallingEngine.MarshalPointer();
        m_marshallingEngine.MarshalUB4(1L);
        if (dbSessionState.m_fullOverflow != null && dbSessionState.m_fullOverflow.Length != 0)
        {
          m_marshallingEngine.MarshalUB4((long) dbSessionState.m_fullOverflow.Length);
          m_marshallingEngine.MarshalCLR(dbSessionState.m_fullOverflow, 0, dbSessionState.m_fullOverflow.Length);
        }
        else
        {
          m_marshallingEngine.MarshalNullPointer();
          m_marshallingEngine.MarshalUB4(0L);
        }
      }
      catch (Exception ex)
      {
        OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.NetC, OracleTraceClassName.TTCClose, OracleTraceFuncName.Write, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj, ex, (OracleLogicalTransaction) null);
        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.NetC, OracleTraceClassName.TTCClose, OracleTraceFuncName.Write, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
      }
    }
  }
}
