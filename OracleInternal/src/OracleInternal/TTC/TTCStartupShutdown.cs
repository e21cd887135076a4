/*
 * Sends a database startup (function 48) or shutdown (function 49) call with a mode word and waits
 * for the reply. The constructor passes function code 0, so each entry point sets m_functionCode
 * and the input mode, and clears outmode, before WriteMessage writes the header and arguments.
 * ReadResponse reads messages until an error block or status message arrives. Return parameters
 * store a UB4 into outmode.
 */
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.Network;
using OracleInternal.ServiceObjects;

using System;

#nullable disable
namespace OracleInternal.TTC
{
  internal class TTCStartupShutdown : TTCFunction
  {
    internal const short OV6STRT = 48; // mandatory first stage  
    internal const short OV6STOP = 49; // database shutdown
    // **Discriptions of mode values for startup**
    // Numbers are presented in deciminal form
    internal const int STOMFDBA = 1; // mount a db and open all files
    /// <summary>
    /// The mode values are single bits and can be OR-ed; for example STOMFDBA | STOMFFRC gives 1 +
    /// 16 = 17.
    /// </summary>
    internal const int STOMFACA = 2; // mount a db and accept ancillary conns
    internal const int STOMFALO = 4; // allow logins: restricted session
    internal const int STOMFSHU = 8; // start conn with active instance shut down
    internal const int STOMFFRC = 16; // start with override to get around errors.
    internal const int STOMFPOL = 32; // polite startup waits for user to begin
    internal const int STOMFABO = 64; // shut down with `abort'
    internal const int STOMFATX = 128; // startup with autotrace export
    internal const int STOMFLTX = 256; // startup with local trace export
    /// <summary>
    /// These status values are consecutive numbers, not bits, so they are compared for equality
    /// rather than combined.
    /// </summary>
    internal const int STOSDONE = 1; // startup is done
    internal const int STOSINPR = 2; // startup is in progress
    internal const int STOSERR = 3; // startup had an error
    /// <summary>
    /// inmode is the mode word marshalled by Marshal; outmode is reset to 0 before each call and
    /// holds the UB4 from the last return-parameter message.
    /// </summary>
    private int inmode;
    private long outmode;
    internal TTCStartupShutdown(MarshallingEngine mEngine)
      : base(mEngine, 0, (byte) 0)
    {
      m_marshallingEngine = mEngine;
    }
    /// <summary>
    /// The fields are set before WriteMessage because Marshal and ReadRPA use them during that
    /// call.
    /// </summary>
    internal void doOV6STRT(int mode)
    {
      m_functionCode = 48;
      inmode = mode;
      outmode = 0L;
      WriteMessage();
    }
    internal void doOV6STOP(int mode)
    {
      m_functionCode = 49;
      inmode = mode;
      outmode = 0L;
      WriteMessage();
    }

    internal void Marshal()
    {
      // The mode is written as a signed word, followed by a pointer marker and no connect-string
      // bytes.
      m_marshallingEngine.MarshalSWORD(inmode);
m_marshallingEngine.MarshalPointer();     // connect string pointer
    }

    internal void ReadRPA()
    {

      outmode = m_marshallingEngine.UnmarshalUB4Async(false, false).Result;
    }

    internal void WriteMessage()
    {
      WriteFunctionHeader();
      Marshal();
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
            num = this.m_marshallingEngine.UnmarshalUB1Async(false, false).Result;
            switch (num)
            {
              case 4:
                // An error block always ends the loop here; error 1403 is cleared, and any other
                // code goes to CheckForAnyErrorFromDB.
                this.m_marshallingEngine.TTCErrorObject.ReadErrorMessageAsync(false).AsTask().Wait();
                if (this.m_marshallingEngine.TTCErrorObject.ErrorCode == 1403)
                {
                  this.m_marshallingEngine.TTCErrorObject.Initialize();
                  flag = true;
                  continue;
                }
                OracleConnectionImpl.CheckForAnyErrorFromDB(this.m_marshallingEngine.TTCErrorObject, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
                flag = true;
                continue;
              case 8:
                // Return parameters do not end the loop; a status message or an error block still
                // has to follow.
                this.ReadRPA();
                continue;
              case 9:
                this.ProcessTTISTAMessage();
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
            // Only network error 3111 is handled here, by processing the reset and checking the
            // error object before the loop reads again; a rethrow goes to the outer handler.
            if (ex.ErrorCode != 3111)
              throw;
            this.m_marshallingEngine.ProcessResetAsync(false).AsTask().Wait();
            OracleConnectionImpl.CheckForAnyErrorFromDB(this.m_marshallingEngine.TTCErrorObject, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
          }
          catch (Exception)
          {
            // Any other exception clears the buffered reader's state, breaks the connection, waits
            // for the reset and is always rethrown, so the loop never resumes after it.
            if (this.m_marshallingEngine.m_oraBufRdr != null)
              this.m_marshallingEngine.m_oraBufRdr.ClearState();
            m_marshallingEngine.m_oracleCommunication.Break();
            m_marshallingEngine.ProcessResetAsync(false).AsTask().Wait();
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
