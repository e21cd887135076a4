/*
 * Writes a pipeline control block as a piggyback TTC function, with function code 201 and message
 * type 17. AddAsPiggybackBlock writes the header followed by an error-set id and two one-byte mode
 * values. It reads no response, so the block only reaches the server with whatever message is sent
 * after it.
 */
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;

using System;

#nullable disable
namespace OracleInternal.TTC
{
  internal class TTCPipeline : TTCFunction 
  {
    internal TTCPipeline(MarshallingEngine mEngine)
      : base(mEngine, 201, 0)
    {
      // The message type is fixed once in the constructor, because AddAsPiggybackBlock writes the
      // header without setting it again.
      this.m_ttcCode = 17;
    }

    internal void AddAsPiggybackBlock(int blkErrorSetId, short blkErrorSetMode, short blkLevelMode)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.NetC, OracleTraceClassName.TTCPipeline, OracleTraceFuncName.AddAsPiggybackBlock, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
      try
      {
        // Field order on the wire is header, UB2 error-set id, UB1 error-set mode, UB1 level mode.
        WriteFunctionHeader();
        this.m_marshallingEngine.MarshalUB2(blkErrorSetId);
        this.m_marshallingEngine.MarshalUB1(blkErrorSetMode);
        this.m_marshallingEngine.MarshalUB1(blkLevelMode);
      }
      catch (Exception ex)
      {
        OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.NetC, OracleTraceClassName.TTCPipeline, OracleTraceFuncName.AddAsPiggybackBlock, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj, ex, null);
        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.NetC, OracleTraceClassName.TTCPipeline, OracleTraceFuncName.AddAsPiggybackBlock, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
      }
    }
  }
}
