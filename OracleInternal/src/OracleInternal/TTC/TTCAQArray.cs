/*
 * Sends an array enqueue or dequeue request for queue messages in one round trip and reads back
 * the per-message results. WriteEnqueueArrayPayload and ReadDequeueArrayPayload each fill the
 * shared fields (operation code, iteration count, options, message list) and build one
 * TTCAQArrayInParams per message. They then call setFlag and WriteMessage, which writes the
 * function header, runs Marshal and then ReadResponse. ReadResponse reads server messages until an
 * ending one arrives, and a result-array message is parsed by Unmarshal into TTCAQArrayOutParams
 * stored in aqoArray. Enqueue copies returned message ids into the caller's messages, while
 * dequeue builds new OracleAQMessage objects from aqoArray.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.Network;
using OracleInternal.ServiceObjects;

namespace OracleInternal.TTC
{
  internal class TTCAQArray: TTCFunction
  {
    #region Constants
    /// <summary>
    /// Operation codes stored in aqxaqopt and sent as the operation word. Marshal and Unmarshal
    /// branch only on whether the value equals AQXDEF_ENQ, so any other code takes the dequeue
    /// path.
    /// </summary>
    internal const int AQXDEF_ENQ = 0x01;     
    internal const int AQXDEF_DEQ = 0x02;   
    internal const int AQXDEF_ARR = 0x03;  
    
    /// <summary>
    /// Bit flags for aqxrflg; of these, only AQXDEF_RETMID is set in this class, by setFlag.
    /// </summary>
    internal const int AQXDEF_RETMID = 0x01;            
    internal const int AQXDEF_DYNDAT = 0x02;               
    internal const int AQXDEF_ORGMID = 0x04;
    #endregion
    #region Data members
    /// <summary>
    /// One entry per message, built by the entry methods and indexed in step with
    /// messageProperties; Unmarshal reads the raw and JSON queue flags from the entry at the same
    /// index.
    /// </summary>
    private TTCAQArrayInParams[] aqiArray;
    /// <summary>
    /// Per-message results from the last response, or null when the server reported zero entries.
    /// </summary>
    private TTCAQArrayOutParams[] aqoArray;
    internal long aqxrflg;
    internal int aqxaqopt;
    /// <summary>
    /// Message count sent with the request; after Unmarshal it holds the count the server reported
    /// back.
    /// </summary>
    internal long aqxiters;
    /// <summary>
    /// The caller's messages for the current call: enqueue writes returned ids into them, and
    /// dequeue copies their properties.
    /// </summary>
    internal OracleAQMessage[] messageProperties;
    internal OracleAQMessage[] aqMesgs;
    internal OracleAQEnqueueOptions aqEnqueueOptions;
    internal OracleAQDequeueOptions aqDequeueOptions;
    internal bool m_autoCommit;

    #endregion

    #region Methods

    /// <summary>
    /// The auto-commit flag is stored and handed to every TTCAQArrayInParams this instance builds.
    /// </summary>
    internal TTCAQArray(MarshallingEngine mEngine, bool bautoCommit) : base(mEngine, 145, 0)
    {
      m_autoCommit = bautoCommit;
      m_marshallingEngine = mEngine; 
    }

    /// <summary>
    /// The return value is read after the round trip, so when the response carried a result array
    /// it is the trailing count read by Unmarshal rather than the input length.
    /// </summary>
    internal int WriteEnqueueArrayPayload(string _queueName, 
                   OracleAQEnqueueOptions _aqEnqueueOptions,
                   OracleAQMessage[] _messageProperties, byte[] _payloadToid,
                   int _messageVersion, bool _isRawQueue)
    {
     
      aqEnqueueOptions = _aqEnqueueOptions;
      aqxaqopt = AQXDEF_ENQ;
      aqxiters = _messageProperties.Length;
      // Dequeue options are cleared because Unmarshal passes both option fields to each out-params
      // object.
      aqDequeueOptions = null;
      messageProperties = _messageProperties;
      // An empty message array gives an empty aqiArray, and Marshal then writes no per-message
      // data.
      aqiArray = new TTCAQArrayInParams[aqxiters];
      for (int index=0;index < aqxiters;index++)
      {
        aqiArray[index] = new TTCAQArrayInParams(m_marshallingEngine,
                                    aqxaqopt, _queueName, _aqEnqueueOptions,
                                    messageProperties[index], null, _payloadToid,
                                    _messageVersion, _isRawQueue, m_autoCommit);
      }
      // The return-message-id bit is OR-ed in before marshalling, so it is part of the flags word
      // Marshal sends.
      setFlag();
      WriteMessage();
      return (int)aqxiters;

    }
    
    /// <summary>
    /// Returns null when the server sent no result array or a zero count, otherwise one new message
    /// per returned entry. _messageProperties must hold at least _size entries, and at least as
    /// many as the server returns, because both loops index it by position.
    /// </summary>
    internal OracleAQMessage[] ReadDequeueArrayPayload(string _queueName, 
                   OracleAQDequeueOptions _aqDequeueOptions, 
                   byte[] _tdo, int _version, int _size,
                   OracleAQMessage[] _messageProperties, bool _isRawQueue)
    {
      aqEnqueueOptions = null;
      messageProperties = _messageProperties;
      aqxaqopt = AQXDEF_DEQ;
      aqxiters = _size;
      aqDequeueOptions = _aqDequeueOptions;
      // Results of a previous call are cleared so a response without a result array yields null
      // rather than stale messages.
      aqoArray = null;
      aqMesgs = null;
      aqiArray = new TTCAQArrayInParams[aqxiters];
      for (int index = 0; index < aqxiters; index++)
      {
        aqiArray[index] = new TTCAQArrayInParams(m_marshallingEngine,
                             aqxaqopt, _queueName, null,
                             _messageProperties[index], _aqDequeueOptions, _tdo,
                             _version, _isRawQueue, m_autoCommit);     
      }
      setFlag();
      WriteMessage();

      if (aqoArray != null && aqoArray.Length > 0) 
      {
        // Payload and message id come from the server; the other properties are copied from the
        // caller's message at the same index, so result 0 pairs with input 0.
        aqMesgs = new OracleAQMessage[aqoArray.Length];
        for (int index = 0; index < aqoArray.Length; index++)
        {
          OracleAQMessage message = new OracleAQMessage();
          message.m_payloadInBytes = aqoArray[index].getPayload();
          message.m_messageId = aqoArray[index].getMsgId();
          message.m_payloadType = _messageProperties[index].m_payloadType;
          message.m_udtTypeName = _messageProperties[index].m_udtTypeName;
          if (_messageProperties[index].Correlation != null)
          {
            message.Correlation = _messageProperties[index].Correlation;
          }
          if (_messageProperties[index].ExceptionQueue != null)
          {
            message.ExceptionQueue = _messageProperties[index].ExceptionQueue;
          }
          if (_messageProperties[index].TransactionGroup != null)
          {
            message.m_transactionGroup =
                       _messageProperties[index].TransactionGroup;
          } 
          message.m_state = _messageProperties[index].State;
          message.m_enqueueTime = _messageProperties[index].EnqueueTime;
          message.m_deqAttempts = _messageProperties[index].DequeueAttempts;
          message.Delay = _messageProperties[index].Delay;
          message.Expiration = _messageProperties[index].Expiration;
          message.Priority = _messageProperties[index].Priority;
          
          aqMesgs[index] = message;
        }       
      }
      return aqMesgs;
    }
    /// <summary>
    /// Nothing in this class clears the bit, so it stays set on this instance across calls.
    /// </summary>
    private void setFlag()
    {
      aqxrflg |= AQXDEF_RETMID;
    }

    /// <summary>
    /// Blocks until the response has been read; aqoArray and aqxiters are updated as a side effect.
    /// </summary>
    internal void WriteMessage()
    {
       WriteFunctionHeader();
       Marshal();
       ReadResponse();       
    }

    internal void Marshal()
    {
      // For enqueue, the array pointer is written as null with count 0 because the messages follow
      // later as one block. For dequeue, a pointer and the element count are sent when there are
      // elements.
      if (aqxaqopt == AQXDEF_ENQ)
      {
        m_marshallingEngine.MarshalNullPointer();
        m_marshallingEngine.MarshalSWORD(0);
      }
      else
      {
        if (aqiArray != null && aqiArray.Length > 0)
        {
          m_marshallingEngine.MarshalPointer();
          m_marshallingEngine.MarshalSWORD(aqiArray.Length);
        }
        else
        {
          m_marshallingEngine.MarshalNullPointer();
          m_marshallingEngine.MarshalSWORD(0);
        }
      }
      m_marshallingEngine.MarshalUB4(aqxrflg);
      if (aqxaqopt == AQXDEF_ENQ)
      {
        m_marshallingEngine.MarshalPointer();
        m_marshallingEngine.MarshalUB4(0);
      }
      else
      {
        m_marshallingEngine.MarshalPointer();
        m_marshallingEngine.MarshalPointer();
      }
      m_marshallingEngine.MarshalSB4(aqxaqopt);
      if (aqxaqopt == AQXDEF_ENQ)
      {
        m_marshallingEngine.MarshalPointer();
      }
      else
      {
        m_marshallingEngine.MarshalNullPointer();
      }
      if (m_marshallingEngine.NegotiatedTTCVersion >= 16)
      {
        if (aqxaqopt == AQXDEF_ENQ)
        {
          m_marshallingEngine.MarshalUB4(65535L);
        }
        else
        {
          m_marshallingEngine.MarshalUB4(65535L);
        }
      }
      // Only enqueue sends the iteration count as a separate UB4 here.
      if (aqxaqopt == AQXDEF_ENQ)
      {
        m_marshallingEngine.MarshalUB4(aqxiters);
      }
      if (aqiArray != null && aqiArray.Length > 0)
      {
        // Enqueue writes the propagation part, the header and the done marker once from element 0,
        // plus only the data part of each message, so all messages share element 0's queue and
        // options. Dequeue marshals every element in full.
        if (aqxaqopt == AQXDEF_ENQ)
        {
          aqiArray[0].MarshalPropagation();
          aqiArray[0].MarshalHeader();
          for (int index = 0; index < aqiArray.Length; index++)
          {
            aqiArray[index].MarshalData();
          }
          aqiArray[0].MarshalDone();
        }
        else
        {
          for (int index = 0; index < aqiArray.Length; index++)
          {
            aqiArray[index].Marshal();
          }
        }
      }
    }
    
    /// <summary>
    /// Loops until code 4 or 9 ends the response. Code 23 is handled as a piggyback function and
    /// code 8 as the result array, while any other code raises an exception that the inner catch
    /// handles.
    /// </summary>
    internal void ReadResponse()
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      { 
        Trace.Write(OracleTraceLevel.Private,
                   OracleTraceTag.Entry | OracleTraceTag.AQ,
                   OracleTraceClassName.TTCAQArray,
                   OracleTraceFuncName.ReadResponse,
                   m_marshallingEngine?.m_oracleCommunication?.TraceObj);
      }
      bool bexit = false;
      short message = 0;

      try
      {
        m_marshallingEngine.TTCErrorObject.Initialize();

        while (bexit == false)
        {
          try
          {
            message = m_marshallingEngine.UnmarshalUB1Async(false).Result;

            switch (message)
            {
              case 23: 
                ProcessServerSidePiggybackFunction(false, 0);
                break;
              case 8: 
                ReadRPA();
                break;
              case 4: 
                bexit = true;
                m_marshallingEngine.TTCErrorObject.ReadErrorMessageAsync(false).AsTask().Wait();

                // Error 1403 is not raised: the error object is reset and the call returns
                // normally, with aqoArray as any earlier result message left it.
                if (m_marshallingEngine.TTCErrorObject.ErrorCode == 1403)
                {
                  m_marshallingEngine.TTCErrorObject.Initialize();
                }
                else
                {
                  OracleConnectionImpl.CheckForAnyErrorFromDB(
                    m_marshallingEngine.TTCErrorObject,
                    m_marshallingEngine?.m_oracleCommunication?.TraceObj);                
                }

                break;        
              case 9:
                ProcessTTISTAMessage();                      
                // The extra UB2 is read only when the FSAP capability was negotiated, and it
                // updates the end-to-end sequence number.
                if ((m_marshallingEngine.HasFSAPCapability))            
                {
                  m_marshallingEngine.m_endToEndECIDSequenceNumber = m_marshallingEngine.UnmarshalUB2Async(false).Result;
                }
                bexit = true;
                break;
              default:
                throw new Exception("TTC error");
            }
          }
          catch(NetworkException ex)
          {
            // Only network error 3111 is handled here: the engine processes the reset and any
            // error recorded on the error object is raised. Other network errors go to the outer
            // catch.
            if (ex.ErrorCode != 3111)
              throw;

            m_marshallingEngine.ProcessResetAsync(false).AsTask().Wait();
            OracleConnectionImpl.CheckForAnyErrorFromDB(
              m_marshallingEngine.TTCErrorObject,
              m_marshallingEngine?.m_oracleCommunication?.TraceObj);
          }
          catch(Exception)
          {
            // Any other exception clears buffered reader state. If it arose before an ending
            // message, such as the unknown-code exception, the connection is broken and reset and
            // the loop keeps reading. Once bexit is set, as when CheckForAnyErrorFromDB throws for
            // code 4, the exception is rethrown.
            if (m_marshallingEngine.m_oraBufRdr != null)
              m_marshallingEngine.m_oraBufRdr.ClearState();
            
            if (!bexit)
            {
              m_marshallingEngine.m_oracleCommunication.Break();
              m_marshallingEngine.m_oracleCommunication.Reset();
            }
            else
              throw;
          }
        }
        return ;
      }
      catch (Exception e)
      {      
        // Every exception leaving the loop is logged through HandleError and rethrown.
        OracleException.HandleError(OracleTraceLevel.Private, 
          OracleTraceTag.Error | OracleTraceTag.AQ, 
          OracleTraceClassName.TTCAQArray, 
          OracleTraceFuncName.ReadResponse, 
          m_marshallingEngine?.m_oracleCommunication?.TraceObj, 
          e);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, 
            OracleTraceTag.Exit | OracleTraceTag.AQ, 
            OracleTraceClassName.TTCAQArray, 
            OracleTraceFuncName.ReadResponse, 
            m_marshallingEngine?.m_oracleCommunication?.TraceObj);
        }
      }
    }
    
    private void ReadRPA()
    {        
      Unmarshal();    
    }

    private void Unmarshal()
    {
      // The first UB4 is the number of result entries. The loop indexes messageProperties and
      // aqiArray by the same position, so the server must not return more entries than were sent.
      int totalIters = (int)m_marshallingEngine.UnmarshalUB4Async(false).Result;
                
      if (totalIters > 0 )
      {
        aqoArray = new TTCAQArrayOutParams[totalIters];
        for (int index=0;index<totalIters;index++)
        {
          aqoArray[index] = new TTCAQArrayOutParams(m_marshallingEngine,                                                   aqxaqopt, 
                                                    aqEnqueueOptions, 
                                                    messageProperties[index],
                                                    aqDequeueOptions,
                                                    aqiArray[index].isRawQueue,
                                                    aqiArray[index].isJSONQueue);
          aqoArray[index].Unmarshal();
        }
        // With message ids requested on enqueue, entry 0 holds all ids back to back, 16 bytes
        // each, and they are split only when the length is exactly 16 times the message count. For
        // 3 messages, a 48-byte value gives ids at offsets 0, 16 and 32; any other length leaves
        // the ids unset.
        if (aqxaqopt == AQXDEF_ENQ && aqEnqueueOptions.getRetrieveMessageId())
        {
          byte[] mesg = aqoArray[0].getMsgId();
          if (( mesg != null ) && (aqxiters*16 == mesg.Length))
          {
            for ( int index = 0; index < aqxiters; index++ )
            {
              byte[] tmp = new byte[16];
              System.Array.Copy( mesg, index * 16, tmp, 0 , 16 );
              messageProperties[index].m_messageId = tmp;
            }
          }
        }
      }
      else
      {
        aqoArray = null;
      }
      // Enqueue responses end with a UB4 count that replaces aqxiters, while dequeue uses the
      // entry count read above.
      if (aqxaqopt == AQXDEF_ENQ)
      {
        aqxiters = m_marshallingEngine.UnmarshalUB4Async(false).Result;
      }
      else
      {
        aqxiters = totalIters;
      }
    }

    #endregion

  }

}
