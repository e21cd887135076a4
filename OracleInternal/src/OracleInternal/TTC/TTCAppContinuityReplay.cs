/*
 * Writes an application continuity replay call (function code 177) that carries a single replay
 * context.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;

#nullable disable
namespace OracleInternal.TTC;

internal class TTCAppContinuityReplay : TTCFunction
{
  internal TTCAppContinuityReplay(MarshallingEngine mEngine) : base(mEngine, (byte) 177, (byte) 0)
  {
    this.m_ttcCode = (short) 17;
  }

  /// <summary>
  /// Writes the header, a pointer marker, a count of 1, the context flags, and then the replay
  /// context length and bytes. The queue and error code fields of replayCtx are not sent, and no
  /// response is read here. replayCtx and its replay context bytes must be non-null.
  /// </summary>
  internal void Write(AppContCtlCtx replayCtx)
  {
    if (ProviderConfig.m_bTraceLevelPrivate)
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Method_131328, OracleTraceClassName.TTCClose, OracleTraceFuncName.Write, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
    try
    {
      this.WriteFunctionHeader();
      this.m_marshallingEngine.MarshalPointer();
      this.m_marshallingEngine.MarshalUB4(1L);
      this.m_marshallingEngine.MarshalUB4(replayCtx.m_flags_kpdxcAppContCtl);
      this.m_marshallingEngine.MarshalUB4((long) replayCtx.m_replayctx_kpdxcAppContCtl.Length);
      this.m_marshallingEngine.MarshalCLR(replayCtx.m_replayctx_kpdxcAppContCtl, 0, replayCtx.m_replayctx_kpdxcAppContCtl.Length);
    }
    catch (Exception ex)
    {
      OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Exception_268566528, OracleTraceClassName.TTCClose, OracleTraceFuncName.Write, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj, ex);
      throw;
    }
    finally
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.MethodEnd_131584, OracleTraceClassName.TTCClose, OracleTraceFuncName.Write, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
    }
  }
}
