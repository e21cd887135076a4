/*
 * Sends a TTC call with function code 138 and waits for its reply. DoOSPFPPUT runs WriteMessage,
 * which writes the header and a fixed argument list, then blocks in ReadResponse until the server
 * sends an end or status message. ReadResponse dispatches on each one-byte message code. Return
 * parameters are read and discarded, errors are checked, and piggyback functions are handed to the
 * base class.
 */
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.Network;
using OracleInternal.ServiceObjects;

using System;

#nullable disable
namespace OracleInternal.TTC
{
  internal class TTCSpfp : TTCFunction
  {

    internal TTCSpfp(MarshallingEngine mEngine)
      : base(mEngine, 138, (byte) 0)
    {
      m_marshallingEngine = mEngine;
    }

    internal void DoOSPFPPUT()
    {
      WriteMessage();
    }

    /// <summary>
    /// The argument list is constant and does not depend on any state of this object.
    /// </summary>
    internal void Marshal()
    {
      m_marshallingEngine.MarshalPointer();
      m_marshallingEngine.MarshalSWORD(100);
      m_marshallingEngine.MarshalPointer();
      m_marshallingEngine.MarshalPointer();
      m_marshallingEngine.MarshalSWORD(0);
      m_marshallingEngine.MarshalNullPointer();
      m_marshallingEngine.MarshalSWORD(0);
      m_marshallingEngine.MarshalNullPointer();
      m_marshallingEngine.MarshalNullPointer();
    }

    /// <summary>
    /// The return parameters are consumed only to advance the stream: a UB2 length, that many
    /// bytes, two UB2 values and a UB1, all discarded.
    /// </summary>
    internal void ReadRPA()
    {
      int nbytes = m_marshallingEngine.UnmarshalUB2Async(false, false).Result;
      _ = m_marshallingEngine.UnmarshalNBytesAsync(nbytes, false).Result;
      _ = m_marshallingEngine.UnmarshalUB2Async(false, false).Result;
      _ = m_marshallingEngine.UnmarshalUB2Async(false, false).Result;
      _ = m_marshallingEngine.UnmarshalUB1Async(false, false).Result;
    }

    internal void WriteMessage()
    {
      WriteFunctionHeader();
      Marshal();
      // Reading happens synchronously right after marshalling, blocking on each async unmarshal
      // through Result or Wait.
      ReadResponse();
    }

    internal void ReadResponse()
    {
      
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.NetC, OracleTraceClassName.TTCTransactionEN, OracleTraceFuncName.ReadResponse, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
      bool flag = false;
      short num = 0;
      try
      {
        this.m_marshallingEngine.TTCErrorObject.Initialize();
        while (!flag)
        {
          try
          {
            // Each iteration reads one message code: 4 is an error block and ends the loop, 8 is
            // return parameters, 9 is a status message and ends the loop, 23 is a server piggyback
            // function, and any other code throws.
            num = this.m_marshallingEngine.UnmarshalUB1Async(false, false).Result;
            switch (num)
            {
              case 4:
                // The loop is marked finished before the error block is read, so a failure while
                // reading it goes to the rethrow branch of the generic catch.
                flag = true;
                this.m_marshallingEngine.TTCErrorObject.ReadErrorMessageAsync(false).AsTask().Wait();
                // Error code 1403 is cleared instead of being passed to CheckForAnyErrorFromDB;
                // all other codes are handed to that check.
                if (this.m_marshallingEngine.TTCErrorObject.ErrorCode == 1403)
                {
                  this.m_marshallingEngine.TTCErrorObject.Initialize();
                  continue;
                }
                OracleConnectionImpl.CheckForAnyErrorFromDB(this.m_marshallingEngine.TTCErrorObject, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
                continue;
              case 8:
                this.ReadRPA();
                continue;
              case 9:
                this.ProcessTTISTAMessage();
                // The ECID sequence number follows the status message only when the engine has
                // FSAP capability.
                if (this.m_marshallingEngine.HasFSAPCapability)
                  this.m_marshallingEngine.m_endToEndECIDSequenceNumber = (int) this.m_marshallingEngine.UnmarshalUB2Async(false, false).Result;
                flag = true;
                continue;
              case 23:
                this.ProcessServerSidePiggybackFunction(false, 0);
                continue;
              default:
                throw new Exception("TTC error");
            }
          }
          catch (NetworkException ex)
          {
            // Only network error 3111 is handled here, by processing the reset and then checking
            // the error object; a rethrow from this catch goes to the outer handler, not to the
            // sibling catch below.
            if (ex.ErrorCode != 3111)
              throw;
            this.m_marshallingEngine.ProcessResetAsync(false).AsTask().Wait();
            OracleConnectionImpl.CheckForAnyErrorFromDB(this.m_marshallingEngine.TTCErrorObject, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
          }
          catch (Exception)
          {
            if (this.m_marshallingEngine.m_oraBufRdr != null)
              this.m_marshallingEngine.m_oraBufRdr.ClearState();
            // While the loop is unfinished, an exception, including an unknown message code, leads
            // to Break and Reset on the communication and the loop reads again; once the loop is
            // marked finished, the exception is rethrown.
            if (!flag)
            {
              m_marshallingEngine.m_oracleCommunication.Break();
              m_marshallingEngine.m_oracleCommunication.Reset();
            }
            else
              throw;
          }
        }
      }
      catch (Exception ex)
      {
        OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.NetC, OracleTraceClassName.TTCTransactionEN, OracleTraceFuncName.ReadResponse, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj, ex, null);
        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.NetC, OracleTraceClassName.TTCTransactionEN, OracleTraceFuncName.ReadResponse, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
      }
    }
    }
}
