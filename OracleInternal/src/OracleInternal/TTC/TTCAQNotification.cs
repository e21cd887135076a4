/*
 * Registers a client for server-pushed queue notifications and then decodes the notification
 * stream. SendRequest writes the client id, a registration mode and a zero group count, then
 * flushes. ReceiveResponse reads TTC message codes until one finishes processing or m_bShutDown is
 * set. It takes a ClientInitiatedConnection as its state and uses it to hand over to reconnect
 * logic. On a notification code, ReceiveONSEvents reads each message in wire order (header, then
 * properties, then payload) through one shared marshalling engine and enqueues it with
 * NotificationContext, so every read must stay in exactly the order the server writes the fields.
 */
namespace OracleInternal.TTC
{
  using System;

  using System.Resources;

  using System.Threading;
  using OracleInternal.Common;
  using OracleInternal.Network;
  using OracleInternal.ServiceObjects;
  using Oracle.ManagedDataAccess.Client;

  /// <summary>
  /// TTC function that both sends the registration request and reads the pushed replies for a
  /// client-initiated connection; m_bShutDown is only read in this class, by the receive loop and
  /// its error handlers, to tell a client-requested stop from a lost server.
  /// </summary>
  internal class TTCAQNotification : TTCFunction
  {
    // Notification Subscription registration modes for client

    internal static short INIT_KPDNRREQ = 1;
    internal static short COMMIT_KPDNRREQ = 2;
    internal static short ROLLBACK_KPDNRREQ = 3;
    internal static short REINIT_KPDNRREQ = 4;

    internal OracleConnectionImpl m_orclConnImpl;
    /// <summary>
    /// Client id from the latest SendRequest; in this class it only labels trace messages.
    /// </summary>
    private string m_client_id = null;
    internal bool m_bShutDown = false;
    internal long m_server_id = -1;

    /// <summary>
    /// The connection's marshalling engine goes to the base, and the connection itself is kept
    /// because the notification header and payload readers are built from it.
    /// </summary>
    internal TTCAQNotification(OracleConnectionImpl orclConnImpl) : base(orclConnImpl.m_marshallingEngine, 187, 0)
    {
      m_orclConnImpl = orclConnImpl;
    }

    /// <summary>
    /// Only delegates to the base ReInit, adding entry and exit tracing; any failure is reported
    /// through HandleError and then rethrown.
    /// </summary>
    internal override void ReInit(MarshallingEngine marshallingEngine)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry, OracleTraceClassName.TTCVersion, OracleTraceFuncName.ReInit, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { });
      try
      {
        // call base
        base.ReInit(marshallingEngine);
      }
      catch (Exception e)
      {
        Oracle.ManagedDataAccess.Client.OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.TTCVersion, OracleTraceFuncName.ReInit, m_marshallingEngine?.m_oracleCommunication?.TraceObj, e, null);
        // A bare throw keeps the original exception and stack trace for the caller.
        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit, OracleTraceClassName.TTCVersion, OracleTraceFuncName.ReInit, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { });
      }
    }

    /// <summary>
    /// Builds one registration request: function header, length-prefixed client id, the one-byte
    /// registration mode (one of the KPDNRREQ values above), and a zero notification group count,
    /// then flushes the buffer.
    /// </summary>
    internal void SendRequest(Int16 registrationOpCode, string clientId)
    {
      m_client_id = clientId;

      WriteFunctionHeader();

      // Null and empty ids are treated alike: only a zero length is written and no id bytes
      // follow.
      if (!String.IsNullOrEmpty(clientId))
      {
        // The id is converted with the database character set, and the length prefix written next
        // is the byte count of that result, which can exceed clientId.Length when a character
        // needs several bytes.
        Byte[] clientIdBuffer = 
            m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(clientId, 0, clientId.Length, true);
        m_marshallingEngine.MarshalUB2(clientIdBuffer.Length);
        m_marshallingEngine.MarshalCLR(clientIdBuffer, 0, clientIdBuffer.Length);
      }
      else
      {
        m_marshallingEngine.MarshalSWORD(0);    // client ID length
      }

      // send registration operation
      m_marshallingEngine.MarshalUB1(registrationOpCode);

      m_marshallingEngine.MarshalSWORD(0);    // notification groups

      // flush buffer
      m_marshallingEngine.m_oraBufWriter.FlushData(false, false);
    }

    /// <summary>
    /// Reads the reply stream one TTC code at a time until a code ends processing or shutdown is
    /// requested; state must be a ClientInitiatedConnection, since every reconnect path casts it to
    /// call ReconnectCallback.
    /// </summary>
    internal void ReceiveResponse(object state)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry, OracleTraceClassName.TTCAQNotification,
          OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { "Background CIC thread started for receiving notifications from Listener ClientId:" + m_client_id });

      // Set once a terminating code (notification, error or status) has been handled; the generic
      // catch uses it to choose between break/reset-and-retry and reconnect.
      bool bProcessingFinished = false;
      try
      {
        // The error object is cleared first, so an error message read later starts from an empty
        // state.
        m_marshallingEngine.TTCErrorObject.Initialize();

        while (!bProcessingFinished && !m_bShutDown)
        {
          byte messageType;
          try
          {
            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.TTC, OracleTraceClassName.TTCAQNotification,
                OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { "CIC thread waiting to get first notification for Listener ClientId:" + m_client_id });

            // One signed byte selects how the rest of the message is parsed; a piggyback message
            // is read and the loop then waits for the next code.
            messageType = m_marshallingEngine.UnmarshalSB1(false);
            switch (messageType)
            {
              case 23:    // server side piggyback
                ProcessServerSidePiggybackFunction(false, 0);
                break;
              case 13:    // notification
                // ReceiveONSEvents loops with no break, so it leaves only by an exception; that
                // exception reaches the catches below before bProcessingFinished is set, so a
                // generic failure there leads to break/reset and another read.
                ReceiveONSEvents();
                bProcessingFinished = true;
                break;
              case 4:     // error
                // Set before the error is parsed, so that if CheckForAnyErrorFromDB throws, the
                // generic catch sees processing as finished and reconnects instead of doing
                // break/reset.
                bProcessingFinished = true;
                // interpret error message

                m_marshallingEngine.TTCErrorObject.ReadErrorMessage(false);    // no oci
                // Error 1403 is not reported; the error object is just cleared and the loop ends
                // because processing is finished.
                if (m_marshallingEngine.TTCErrorObject.ErrorCode == 1403)  // no data found
                {
                  m_marshallingEngine.TTCErrorObject.Initialize();       // re-initialize for next execution
                }
                else
                {
                  // see if we have any errors reported
                  OracleConnectionImpl.CheckForAnyErrorFromDB(m_marshallingEngine.TTCErrorObject, m_marshallingEngine?.m_oracleCommunication?.TraceObj);
                }
                break;
              case 9:     // status
                // After the status message, the ECID sequence number is on the wire only when the
                // FSAP capability is present, so it is read only then.
                ProcessTTISTAMessage();
                if (m_marshallingEngine.HasFSAPCapability)
                {
                  m_marshallingEngine.m_endToEndECIDSequenceNumber = m_marshallingEngine.UnmarshalUB2(false, false);
                }
                bProcessingFinished = true;
                break;
              default:
                // An unknown code throws unless shutdown was requested; the generic catch then
                // does break/reset and the loop reads again, because no code has finished
                // processing.
                if (!m_bShutDown)
                {
                  throw new Exception(String.Format("Unexpected TTC code: {0}", messageType));
                }
                break;
            }
          }
          catch (NetworkException ne)
          {
            // During a requested shutdown a network error is only traced, and the loop condition
            // then ends the loop.
            if (m_bShutDown)
            {
              if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.TTC, OracleTraceClassName.TTCAQNotification,
                  OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { string.Format("Client has Initiated Listener SHUTDOWN...Break Received with error code:{0}", ne.ErrorCode) });

            }
            else
            {
              if (ProviderConfig.m_bTraceLevelPrivate)
              {
                string sInfo = "CIC Disconnected, Seems server closed connection ";
                sInfo += string.Format("[CIC got NetworkException {0} at {1}]", ne.Message, DateTime.Now.ToString());

                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.TTCAQNotification,
                   OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { sInfo });
              }

              // For 3111 the connection is reset and the loop keeps reading so the server's real
              // error can arrive; any other network error hands over to reconnect logic.
              if (ne.ErrorCode == 3111)
              {
                // A break was received from the server; the actual error is still waiting on the wire,
                // so reset to read it
                if (ProviderConfig.m_bTraceLevelPrivate)
                  Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.TTCAQNotification,
                    OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { string.Format("Break Received from server with error code:{0}, Will do Reset to get actual error", ne.ErrorCode) });

                m_marshallingEngine.m_oracleCommunication.Reset();
              }
              else
              {
                if (ProviderConfig.m_bTraceLevelPrivate)
                  Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.TTCAQNotification,
                    OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { string.Format("Unexpected Exception with error code:{0}", ne.ErrorCode) });
                ((ClientInitiatedConnection)state).ReconnectCallback();
                // Leaves ReceiveResponse after reconnect is started; the finally block still
                // writes the exit trace.
                return; //SONAR: Jump statement needed to exit a loop
              }
            }
          }
          catch (Exception e)
          {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.TTCAQNotification,
                OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { string.Format("CIC got Exception {0} at {1}", e.Message, DateTime.Now.ToString()) });
            }

            // Only when shutdown was not requested; during shutdown the exception is traced and
            // the loop condition stops the loop.
            if (!m_bShutDown)
            {
              if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.TTCAQNotification,
                  OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { "CIC Disconnected, Seems server closed this connection" });

              // Drops any half-read state in the buffer reader before the stream is reset or
              // abandoned.
              if (m_marshallingEngine.m_oraBufRdr != null)
                m_marshallingEngine.m_oraBufRdr.ClearState();

              // Example: an exception thrown inside ReceiveONSEvents arrives here with
              // bProcessingFinished still false, so the connection is broken and reset and the
              // while loop reads a new code.
              if (!bProcessingFinished)
              {
                // Have not received any TTC code yet - it seems server is down or not there - do a break/reset
                if (ProviderConfig.m_bTraceLevelPrivate)
                  Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.TTCAQNotification,
                    OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { "Unknown Exception, Will do Break/Reset to get actual error" });

                // Break is sent before Reset so the reset follows an interrupted exchange.
                m_marshallingEngine.m_oracleCommunication.Break();
                m_marshallingEngine.m_oracleCommunication.Reset();
              }
              else
              {
                ((ClientInitiatedConnection)state).ReconnectCallback();
                // Processing had already finished, so no retry is made; control passes to
                // reconnect logic and the method returns.
                return; //SONAR: Jump statement needed to exit a loop
              }
            }
          }
        }
      }
      catch (Exception)
      {
        // Transfer control to reconnect logic ...
        ((ClientInitiatedConnection)state).ReconnectCallback();
        // Reached when Initialize throws or when a handler inside the loop throws, for example
        // Break or Reset failing; in each case reconnect logic takes over.
        return;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit, OracleTraceClassName.TTCAQNotification, OracleTraceFuncName.ReceiveResponse, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { });
      }
    }

    /// <summary>
    /// Reads notifications one after another without end; it leaves only when a read throws, and
    /// that exception goes to the caller.
    /// </summary>
    internal void ReceiveONSEvents()
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry, OracleTraceClassName.TTCAQNotification,
          OracleTraceFuncName.ReceiveONSEvents, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { });

      // The three readers are created once and reused for every message, so their fields are
      // overwritten on each pass.
      NotificationHeader notificationHeader = new NotificationHeader(m_orclConnImpl);
      NotificationMessageProperties notificationMsgProp = new NotificationMessageProperties(m_marshallingEngine);
      NotificationMessagePayload notificationMsgPayload = new NotificationMessagePayload(m_orclConnImpl);

      try
      {
        while (true)
        {
          // The header is read first for every message and decides whether properties and payload
          // follow.
          notificationHeader.Receive();

          if (ProviderConfig.m_bTraceLevelPrivate)
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.TTC, OracleTraceClassName.TTCAQNotification,
              OracleTraceFuncName.ReceiveONSEvents, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { "New Event is Received for CLIENT_ID:" + m_client_id });

          // A stop message has already been enqueued by the header's Receive, so no properties or
          // payload are read and the loop waits for the next header.
          if (notificationHeader.m_messageType != NotificationHeader.STOP_TFN_KPDNRNF)
          {
            notificationMsgProp.Receive();
            notificationMsgPayload.Receive(notificationHeader.m_regId);
            // The same header, properties and payload instances are passed on every pass, along
            // with the registration id and the connection's character-set converter.
            NotificationContext.EnqueueNotification(m_orclConnImpl, notificationHeader.m_regId, m_orclConnImpl.m_marshallingEngine.m_dbCharSetConv, notificationMsgPayload.m_payloadType, notificationMsgPayload.m_payloadFlag, notificationMsgPayload.m_rawPayload, false, notificationHeader, notificationMsgProp, notificationMsgPayload);
          }
        }
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit, OracleTraceClassName.TTCAQNotification, OracleTraceFuncName.ReceiveONSEvents, m_marshallingEngine?.m_oracleCommunication?.TraceObj, new string[] { });
      }
    }


  }

  /// <summary>
  /// Holds the fixed fields at the start of each notification and turns the queue and consumer name
  /// bytes into strings on demand.
  /// </summary>
  class NotificationHeader
  {
    // Message Types
    internal static int STOP_TFN_KPDNRNF = 4;

    // Message State Types
    internal static int CONS_CLOSE_ERR = 24035;
    internal static int DEST_CLOSE_ERR = 24010;

    /// <summary>
    /// Compared with STOP_TFN_KPDNRNF to detect a stop message.
    /// </summary>
    internal int m_messageType;

    private OracleConnectionImpl m_orclConnImpl;

    internal Int64 m_regId;
    internal Int32 m_errorCode;
    internal Byte[] m_notificationQueue;
    internal string m_notificationQueueName;
    internal Byte[] m_consumerName;
    internal string m_consumerNameString;

    internal NotificationHeader(OracleConnectionImpl orclConnImpl)
    {
      m_orclConnImpl = orclConnImpl;
    }

    /// <summary>
    /// Reads three four-byte fields (type, error code, registration id) and then two
    /// length-prefixed byte fields, queue name and consumer name, in that order.
    /// </summary>
    internal void Receive()
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry, OracleTraceClassName.NotificationHeader,
          OracleTraceFuncName.Receive, m_orclConnImpl?.TraceObj, new string[] { "WAITING for Notification..." });

      try
      {
        m_messageType = (int)m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);
        m_errorCode = (int)m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);
        m_regId = m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);

        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          string info = "Ntf Header Received: MsgType=" + m_messageType.ToString() + ", SvrRegId=" + m_regId.ToString() + ", ErrCode=" + m_errorCode.ToString();
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.TTC, OracleTraceClassName.NotificationHeader,
            OracleTraceFuncName.Receive, m_orclConnImpl?.TraceObj, new string[] { info });
        }

        // A stop message is enqueued right away with its stop flag set and no payload; the name
        // fields still follow on the wire and are read below.
        if (m_messageType == STOP_TFN_KPDNRNF)
        {
          if (ProviderConfig.m_bTraceLevelPrivate)
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.TTC, OracleTraceClassName.NotificationHeader,
              OracleTraceFuncName.Receive, m_orclConnImpl?.TraceObj, new string[] { "Received MsgType STOP_TFN_KPDNRNF" });

          NotificationContext.EnqueueNotification(m_orclConnImpl, m_regId, m_orclConnImpl.m_marshallingEngine.m_dbCharSetConv, 0, 0, null, true, null, null, null);
        }

        // A length of zero or less means no queue name bytes follow and none are read.
        Int32 notificationQueueLen = (int)m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);
        if (notificationQueueLen > 0)
        {
          m_notificationQueue = new Byte[notificationQueueLen];
          m_notificationQueueName = null;
          Int32[] arrayCount = new Int32[1];
          m_orclConnImpl.m_marshallingEngine.UnmarshalCLR(m_notificationQueue, 0, arrayCount, 
              m_notificationQueue.Length, false);
          // arrayCount receives the count of bytes the unmarshal call actually read.
          notificationQueueLen = arrayCount[0];
        };

        // The consumer name uses the same length-then-bytes layout as the queue name.
        Int32 consumerNameLen = (int)m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);
        if (consumerNameLen > 0)
        {
          m_consumerName = new Byte[consumerNameLen];
          m_consumerNameString = null;
          Int32[] arrayCount = new Int32[1];
          m_orclConnImpl.m_marshallingEngine.UnmarshalCLR(m_consumerName, 0, arrayCount, m_consumerName.Length, false);
          consumerNameLen = arrayCount[0];
        };
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit, OracleTraceClassName.NotificationHeader, OracleTraceFuncName.Receive, m_orclConnImpl?.TraceObj, new string[] { });
      }
    }

    /// <summary>
    /// Returns null until a nonempty queue name has been received.
    /// </summary>
    internal string GetNotificationQueue()
    {
      if (m_notificationQueue == null)
        return null;

      // The string is converted once and cached. The cache is cleared when Receive loads new
      // bytes.
      if (m_notificationQueueName == null)
        m_notificationQueueName = m_orclConnImpl.m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(m_notificationQueue, 0, m_notificationQueue.Length, null, true);

      return m_notificationQueueName;
    }

    internal Int64 GetRegistrationId()
    {
      return m_regId;
    }

    /// <summary>
    /// Converts the consumer name once with the database character set and caches it; Receive
    /// clears the cache when it loads new bytes.
    /// </summary>
    internal string GetConsumerName()
    {
      if (m_consumerName == null)
        return null;

      if (m_consumerNameString == null)
        m_consumerNameString = m_orclConnImpl.m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(m_consumerName, 0, m_consumerName.Length, null, true);

      return m_consumerNameString;
    }

  }

  /// <summary>
  /// Reads the per-message properties block; m_properties exposes the AQ properties of the latest
  /// message that carried them.
  /// </summary>
  class NotificationMessageProperties
  {
    private MarshallingEngine m_mEngine;

    private AQMessage m_aqm;
    internal OracleAQMessage m_properties;

    internal NotificationMessageProperties(MarshallingEngine mEngine)
    {
      m_mEngine = mEngine;
      // One AQMessage is created per reader and reused for every message.
      m_aqm = new AQMessage(m_mEngine);
    }

    /// <summary>
    /// Reads a length-prefixed message id, then an AQ properties block when its length is positive,
    /// then a JMS properties length.
    /// </summary>
    internal void Receive()
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry, OracleTraceClassName.NotificationMessageProperties, OracleTraceFuncName.Receive, m_mEngine?.m_oracleCommunication?.TraceObj, new string[] { });

      try
      {
        Int32 messageIdLength = (int)m_mEngine.UnmarshalUB4(false, false);
        Byte[] messageId = null;
        if (messageIdLength > 0)
        {
          messageId = new Byte[messageIdLength];
          Int32[] arrayCount = new Int32[1];
          m_mEngine.UnmarshalCLR(messageId, 0, arrayCount, messageId.Length, false);
          messageIdLength = arrayCount[0];
        }

        // When this length is zero or less, the message id read above is not attached to anything.
        Int32 aqMessagePropertiesLength = (int)m_mEngine.UnmarshalUB4(false, false);
        if (aqMessagePropertiesLength > 0)
        {
          // qsnpk_descs is not captured
          m_mEngine.UnmarshalUB1(false, false);

          m_aqm.Receive();

          // The properties object is taken from the reused AQMessage after each receive, and the
          // message id is stored on it.
          m_properties = m_aqm.properties;
          m_properties.m_messageId = messageId;
        }

        // Only the JMS properties length is read here; no JMS bytes are read after it.
        Int32 jmsMessagePropertiesLength = (int)m_mEngine.UnmarshalUB4(false, false);

        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          string info = "messageIdLength=" + messageIdLength.ToString() + ", aqMessagePropertiesLength=" + aqMessagePropertiesLength.ToString() + ", jmsMessagePropertiesLength=" + jmsMessagePropertiesLength.ToString();
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.TTC, OracleTraceClassName.NotificationMessageProperties, OracleTraceFuncName.Receive, m_mEngine?.m_oracleCommunication?.TraceObj, new string[] { info });
        }
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit, OracleTraceClassName.NotificationMessageProperties, OracleTraceFuncName.Receive, m_mEngine?.m_oracleCommunication?.TraceObj, new string[] { });
      }
    }

  }

  /// <summary>
  /// Reads the payload part of a notification into m_rawPayload, replacing raw bytes with an object
  /// image for ADT and object payloads.
  /// </summary>
  class NotificationMessagePayload
  {
    private OracleConnectionImpl m_orclConnImpl;

    // Payload Types
    internal int KPDNRPAYRAW = 1;
    internal int KPDNRPAYADT = 2;

    internal int m_payloadType;
    internal int m_payloadFlag;
    internal byte[] m_rawPayload;

    private byte[] toid;
    private TTCtoh toh;
    private MarshallingEngine mEngine;

    internal NotificationMessagePayload(OracleConnectionImpl orclConnImpl)
    {
      m_orclConnImpl = orclConnImpl;
      // The TTCtoh reader is bound to the connection's marshalling engine and reused for every
      // payload.
      mEngine = m_orclConnImpl.m_marshallingEngine;
      toh = new TTCtoh(mEngine);
    }

    /// <summary>
    /// Reads type, flag, chunk number and length as four-byte fields, then the payload bytes, then
    /// a trailer length; regIdFromServer is used only in trace output.
    /// </summary>
    internal void Receive(long regIdFromServer)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry, OracleTraceClassName.NotificationMessagePayload, OracleTraceFuncName.Receive, m_orclConnImpl?.TraceObj, new string[] { "Receiving payload for SvrRegId=" + regIdFromServer.ToString() });

      try
      {
        m_payloadType = (int)m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);
        m_payloadFlag = (int)m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);
        // The chunk number is read to keep the stream aligned and is used only in trace output.
        int chunkNumber = (int)m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);

        Int32 payloadLen = (int)m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);
        // A payload length of zero or less reads no bytes; the trace labels it as a timeout
        // notification.
        if (payloadLen > 0)
        {
          m_rawPayload = new Byte[payloadLen];
          Int32[] arrayCount = new Int32[1];
          m_orclConnImpl.m_marshallingEngine.UnmarshalCLR(m_rawPayload, 0, arrayCount, m_rawPayload.Length, false);
          payloadLen = arrayCount[0];
        }
        else
        {
          if (ProviderConfig.m_bTraceLevelPrivate)
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.TTC, OracleTraceClassName.NotificationMessagePayload, OracleTraceFuncName.Receive, m_orclConnImpl?.TraceObj, new string[] { "Empty Payload Received -> Timeout Notification" });
        }

        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          string info = String.Format("Enqueue Notification [regIdFromServer:{0}, chunkNumber:{1}, payloadType:{2}, payloadFlag:{3}, rawPayload lemgth:{4}", regIdFromServer, chunkNumber, m_payloadType, m_payloadFlag, m_rawPayload != null ? m_rawPayload.Length : 0);
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.TTC, OracleTraceClassName.NotificationMessagePayload, OracleTraceFuncName.Receive, m_orclConnImpl?.TraceObj, new string[] { info });
        }

        // The trailer length is read and discarded.
        m_orclConnImpl.m_marshallingEngine.UnmarshalUB4(false, false);    // Trailer Length

        // ADT payload (2) or object payload (3)
        if (m_payloadType == KPDNRPAYADT || m_payloadType == 3)
        {
          // For ADT and object payloads a type header follows; its image length sizes the buffer,
          // and that image replaces the raw bytes read above.
          toh.Unmarshal(m_orclConnImpl.m_marshallingEngine);
          Int32 imageLen = toh.imageLength;
          if (m_payloadType == 3)
          {
            // For object payloads 4 is taken off the image length, so for example an image length
            // of 100 allocates and reads 96 bytes.
            imageLen = imageLen - 4;
          }
          Byte[] adtImage = null;
          // No buffer is allocated when the length is zero or less, so adtImage stays null.
          if (imageLen > 0)
          {
            adtImage = new Byte[imageLen];
          }
          Int32[] imageLength = new Int32[1];
          if (m_payloadType == 3)
          {
            // Nothing is read when the image length is 0, which for an object payload happens when
            // the image length was exactly 4.
            if (imageLen != 0)
            {
              m_orclConnImpl.m_marshallingEngine.UnmarshalCLR(adtImage, 0, imageLength, adtImage.Length, 4, false);
            }
          }
          else
          {
            if (imageLen != 0)
            {
              m_orclConnImpl.m_marshallingEngine.UnmarshalCLR(adtImage, 0, imageLength, adtImage.Length, false);
            }
            // Copies 16 bytes from toh.toid starting at index 4, source indexes 4 through 19, so
            // toh.toid must hold at least 20 bytes.
            toid = new Byte[16];
            for (int c = 0; c < 16; c++)
            {
              toid[c] = toh.toid[c + 4];
            }
          }
          // For ADT and object payloads m_rawPayload ends up as the image bytes, or null when no
          // image was read.
          m_rawPayload = adtImage;
        }
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit, OracleTraceClassName.NotificationMessagePayload, OracleTraceFuncName.Receive, m_orclConnImpl?.TraceObj, new string[] { });
      }
    }

  }

}
