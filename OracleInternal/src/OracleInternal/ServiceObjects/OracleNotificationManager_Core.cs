using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using OracleInternal.Common;

namespace OracleInternal.ServiceObjects
{
  /// <summary>
  /// Holds one queued notification. Its static members form a single process-wide queue that one
  /// background propagation thread drains at a time.
  /// </summary>
  internal class NotificationContext
  {
    // This thread propagates the notifications to Application through user callback event
    internal static bool m_bStartedNotifPropogationThread = false;
    /// <summary>
    /// Guards only the start of the propagation thread, through double-checked locking on
    /// m_bStartedNotifPropogationThread.
    /// </summary>
    internal static object syncObject = new Object();

    /// <summary>
    /// Queue of genuine notifications
    /// Notif is enqueued in this list when modifiction to database has succeeded
    /// and notification is sent
    /// </summary>
    internal static ConcurrentQueue<NotificationContext> m_lstOfNormalNotifs = new ConcurrentQueue<NotificationContext>();

    /// <summary>
    /// Queue of timeout notifications
    /// Notif is enqueued in this list when qn_notify_Wait_timeout
    /// happens. The timeout happens when qn_register_w/o_wait_ntfy-timtout
    /// is specified.
    /// </summary>
    internal static ConcurrentQueue<NotificationContext> m_lstOfTimeoutNotifs = new ConcurrentQueue<NotificationContext>();

    internal static ManualResetEventSlim m_dataAvailableEvnt = new ManualResetEventSlim(false);

    /// <summary>
    /// Indicates that notfication is received from the n/w
    /// </summary>
    internal static ManualResetEventSlim m_dataEnqueuedEvnt = new ManualResetEventSlim(false);


    internal long m_regIdFromServer;

    /// <summary>
    /// Payload of message when queuenotificaiton is
    /// being used
    /// </summary>
    internal int m_payloadType;

    /// <summary>
    /// Payload flag of message(new, dequeued) when
    /// queuennotificaiton is being used
    /// </summary>
    internal int m_payloadFlag;

    /// <summary>
    /// Payload of message
    /// </summary>
    internal byte[] m_payLoad;

    /// <summary>
    /// Indicates if this is the last notification
    /// </summary>
    internal bool m_bLastNotification;

    /// <summary>
    /// This holds the Notification header. Applicable only for Continuous Query Notification and not Advanced Queuing notification
    /// </summary>
    internal TTC.NotificationHeader m_ntfHdr;

    /// <summary>
    /// This holds the NotificationMessageProperties. Applicable only for Continuous Query Notification
    /// Notification(with payload) and not Advanced Queuing notification 
    /// </summary>
    internal OracleInternal.TTC.NotificationMessageProperties m_ntfMsgProp;

    /// <summary>
    /// This holds the NotificationMessagePayload. Applicable only for Continuous Query Notification
    /// Notification(with payload) and not Advanced Queuing notification 
    /// </summary>
    internal OracleInternal.TTC.NotificationMessagePayload m_ntfMsgPayload;

    internal bool m_bAQEvent;

    internal I18N.Conv m_dbCharSetConv;

    internal OracleConnectionImpl m_orclConnImpl;

    // New notification Context to store notification information
    internal NotificationContext(OracleConnectionImpl orclConnImpl,
                                 long regId,
                                 I18N.Conv dbCharSetConv,
                                 int payloadType,
                                 int payloadFlag,
                                 byte[] payload,
                                 bool bLastNotification,
                                 TTC.NotificationHeader ntfHdr = null,
                                 OracleInternal.TTC.NotificationMessageProperties ntfMsgProp = null,
                                 OracleInternal.TTC.NotificationMessagePayload ntfMsgPayload = null)
    {
      m_orclConnImpl = orclConnImpl;
      m_regIdFromServer = regId;
      m_dbCharSetConv = dbCharSetConv;
      m_payloadType = payloadType;
      m_payloadFlag = payloadFlag;
      m_payLoad = payload;
      m_bLastNotification = bLastNotification;
      m_ntfHdr = ntfHdr;
      m_ntfMsgProp = ntfMsgProp;
      m_ntfMsgPayload = ntfMsgPayload;

      // The registration id must already be in the map, or this lookup throws. The id is also
      // narrowed from long to int for the lookup.
      if ((OracleNotificationManager.m_serverIdToNotificationTypeMap[(int)m_regIdFromServer] ==
                             OracleRegistrationOptionType.Q_NOTIFICATION))
      {
        m_bAQEvent = true;
      }
    } // end of new NotificationContext

    // Engueueues notification contexts onto the notification queue
    internal static void EnqueueNotification(
      OracleConnectionImpl orclConnImpl,
      long regIdFromServer,
      I18N.Conv dbCharSetConv,
      int payloadType,
      int payloadFlag,
      byte[] rawPayload,
      bool bLastNotification,
      TTC.NotificationHeader ntfHdr = null,
      OracleInternal.TTC.NotificationMessageProperties ntfMsgProp = null,
      OracleInternal.TTC.NotificationMessagePayload ntfMsgPayload = null)
    {
      NotificationContext notificationCtx = new NotificationContext(orclConnImpl, regIdFromServer, dbCharSetConv, payloadType,
                                         payloadFlag, rawPayload, bLastNotification, ntfHdr, ntfMsgProp, ntfMsgPayload);

      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.OracleConnectionDiagnostic | OracleTraceTag.Entry,
          OracleTraceClassName.NotificationContext, OracleTraceFuncName.EnqueueNotification, orclConnImpl?.TraceObj,
          "Enqueue NtfCtx Hash=" + notificationCtx.GetHashCode().ToString() + " for SvrRegId=" + regIdFromServer.ToString());

      // Enqueue normal notifications
      m_lstOfNormalNotifs.Enqueue(notificationCtx);

      // The event is set after the enqueue, so a waiting propagator that wakes always finds this
      // item already in the queue.
      if (!(m_dataEnqueuedEvnt.IsSet))
      {
        m_dataEnqueuedEvnt.Set();
      }
      // Start a thread that will propagate notification details to event handler.
      // We do not want network thread to invoke the notification ready event as
      // the event handler processes notifications in a synchronous fashion and 
      // blocks the network thread.
      // To overcome this issue, network processes notification contexts and enqueues
      // them to a queue.
      // This thread polls the notification queue and invokes the notification ready event
      // with Notif Contex having details
      if (!(m_bStartedNotifPropogationThread))
      {
        // The second check inside the lock keeps two network threads from both starting a
        // propagator. The flag is a plain bool, so the unlocked check outside is only a shortcut.
        lock (syncObject)
        {
          if (!(m_bStartedNotifPropogationThread))
          {
            m_bStartedNotifPropogationThread = true;

            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.OracleConnectionDiagnostic | OracleTraceTag.Entry,
                OracleTraceClassName.NotificationContext, OracleTraceFuncName.EnqueueNotification, orclConnImpl?.TraceObj,
                "Spawn new thread for propagating CQN notification");

            // Delivery runs on a pool thread, so a slow user handler blocks that thread and not
            // the network thread.
            ThreadPool.QueueUserWorkItem(((Object obj) =>
            {
              PropagateNotifications();
            }));
          }
        }
      }
    }// End of EnqueueNotification



    /// <summary>
    /// This method will send notification to all queue subscribers 
    /// as well as the managed application using a different thread other than
    /// the one receiving the notification from the managed client thread queue.
    /// </summary>
    internal static void PropagateNotifications()
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.OracleConnectionDiagnostic | OracleTraceTag.Entry,
          OracleTraceClassName.NotificationContext, OracleTraceFuncName.PropagateNotifications);

      NotificationContext notificationCtx;
      bool bNotifWasSent = false;
      try
      {
        for (; ; )
        {
          // Reset the notification sent flag
          bNotifWasSent = false;
          // Send the timeout notifcations first since they usually 
          // don't have any genuine notifications 
          while (!m_lstOfTimeoutNotifs.IsEmpty)
          {
            // Only this thread dequeues, so TryDequeue succeeds after the IsEmpty check.
            m_lstOfTimeoutNotifs.TryDequeue(out notificationCtx);

            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.OracleConnectionDiagnostic | OracleTraceTag.Entry,
                OracleTraceClassName.NotificationContext, OracleTraceFuncName.PropagateNotifications,
                "Process Timeout NtfCtx Hash=" + notificationCtx.GetHashCode().ToString() + " for SvrRegId=" + notificationCtx.m_regIdFromServer.ToString() + " and propagate to client app");

            // Process Notifications i.e check for valid NTF type to set notification details to managed client            
            if (notificationCtx.m_bAQEvent)
            {
              OracleAQQueue.SetAQNotificationDetails(notificationCtx);
            }
            else
            {
              //Invoke the event to notify the Subscriber about the message.
              OracleNotificationManager.s_sendNtfDetailsToUpperLayer(notificationCtx);
            }
            // Every pending timeout notification is sent before each single normal notification,
            // which gives timeouts priority.
            bNotifWasSent = true;
          }

          // Send normal notifications
          if (!m_lstOfNormalNotifs.IsEmpty)
          {
            // Only one normal notification is taken per pass, so timeouts that arrive in the
            // meantime are sent before the next normal one.
            m_lstOfNormalNotifs.TryDequeue(out notificationCtx);

            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.OracleConnectionDiagnostic | OracleTraceTag.Entry,
                OracleTraceClassName.NotificationContext, OracleTraceFuncName.EnqueueNotification,
                "Process NtfCtx Hash=" + notificationCtx.GetHashCode().ToString() + " for SvrRegId=" + notificationCtx.m_regIdFromServer.ToString() + " and propagate to client app");

            if (notificationCtx.m_bAQEvent)
            {
              OracleAQQueue.SetAQNotificationDetails(notificationCtx);
            }
            else
            {
              //Invoke the event to notify the Subscriber about the message.
              OracleNotificationManager.s_sendNtfDetailsToUpperLayer(notificationCtx);
            }
            bNotifWasSent = true;
          }
          // One iteration of sending all notifications was done, we need to check one more time.
          if (!bNotifWasSent)
          {
            // Resetting before rechecking the counts means that an enqueue racing with this reset
            // either shows up in the counts or sets the event again after the reset.
            m_dataEnqueuedEvnt.Reset();

            //CQN change - Avoid race conditions where notifications are added to the queue after checking null, but before signalling the reset event.
            if (m_lstOfNormalNotifs.Count == 0 && m_lstOfTimeoutNotifs.Count == 0)
            {
              //wait signal
              m_dataEnqueuedEvnt.Wait();

              //There might be new notifications arrived after we reset the event and before we start waiting.
              //We must go back and send those notifications before waiting again.
              if (m_lstOfNormalNotifs.Count != 0)
                continue;
              // If anything was queued in the gap, the loop goes back rather than exiting, so the
              // item is not stranded.
              if (m_lstOfTimeoutNotifs.Count != 0)
                continue;

              // The thread ends once the queues are empty. The finally block clears the flag so
              // that the next enqueue starts a new thread.
              break;
            }
            else
              m_dataEnqueuedEvnt.Set();
          }
        }
      }
      catch (Exception ex)
      {
        // An exception from a user handler ends this thread. Items still queued wait until the
        // next enqueue starts a new propagator.
        OracleException.HandleError(
        OracleTraceLevel.Private,
        OracleTraceTag.Error | OracleTraceTag.SvcObj,
        OracleTraceClassName.NotificationContext,
        OracleTraceFuncName.PropagateNotifications,
        ex
        );
      }
      finally
      {
        //Any notification that has arrived due to registration on this
        //connection would have been processed by the time we
        //reach this code path. Set the flag to indicate that we
        //don't need to use this thread anymore to propagate notifications
        //until there is a need later.
        m_bStartedNotifPropogationThread = false;

        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.OracleConnectionDiagnostic | OracleTraceTag.Exit,
            OracleTraceClassName.NotificationContext, OracleTraceFuncName.PropagateNotifications);
      }
    }// End of PropagateNotifications
  } //End of class NotificationContext

  /// <summary>
  /// This class handles a dedicated server connection.
  /// It represents a stateful client initiated connection which is used to listen 
  /// for notifications from the server.
  /// </summary>
  internal class ClientInitiatedConnection
  {
    /// <summary>
    /// Reconnect details. 
    /// These attributes will be used only in case of Client initiated connections (Notification scenarios)
    /// </summary>
    internal static int CIC_MAX_CONNECT_RETRIES = 5;
    /// <summary>
    /// The delay below is computed as i * 5000 ms, not from this value. With 5 retries, the waits
    /// are 5, 10, 15, 20 and 25 seconds, 75 seconds in all.
    /// </summary>
    internal static int CIC_INCREMENTAL_DELAY = 5;

    // OPM object and host details that is required to be able to re-connect
    private OracleInternal.ConnectionPool.OraclePoolManager m_opm;

    internal OracleConnectionImpl m_orclConnImpl = null;

    private OracleInternal.TTC.TTCAQNotification m_aqNotif;
    private string m_listenerClientId;
    internal bool m_bShutDown = false;

    // List that contains Notfication registrations details
    internal List<int> m_cqnRegistrations = new List<int>();

    // CTOR
    internal ClientInitiatedConnection(string clientId, OracleInternal.ConnectionPool.OraclePoolManager opm)
    {
      m_listenerClientId = clientId;
      m_opm = opm;
    }

    /// <summary>
    /// This returns at once. The reconnect and its sleeps of up to 75 seconds run on a pool thread.
    /// </summary>
    internal void ReconnectCallback()
    { 
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Entry,
          OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.ReconnectCallback);

      //start the reconnect in a new thread so as to not block the calling thread. (CMNG comes here in the callback thread.)
      ThreadPool.QueueUserWorkItem(Reconnect);

      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Exit,
          OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.ReconnectCallback);

    }


    /// <summary>
    /// This function will reconnect to the database side of the CQN.
    /// It will retry a few times and in case all the attempts fail then it will call back the 
    /// Call back which notifies the user of registrations undergoing shut down with a special notification.
    /// </summary>
    internal void Reconnect(object state)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Entry,
          OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.ReConnect);

      // The sleep comes before each attempt, so even the first reconnect waits 5 seconds.
      for (int i = 1; i <= CIC_MAX_CONNECT_RETRIES; i++)
      {
        //wait for a little more time after each iteration.
        System.Threading.Thread.Sleep(i * 5000);

        try
        {
          if (ProviderConfig.m_bTraceLevelPrivate)
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj, OracleTraceClassName.ClientInitiatedConnection,
               OracleTraceFuncName.ReConnect, "Trial [" + i + "] to create CIC with ClientId: [" + m_listenerClientId + "]");

          Connect();

          if (ProviderConfig.m_bTraceLevelPrivate)
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj, OracleTraceClassName.ClientInitiatedConnection,
               OracleTraceFuncName.ReConnect, "Trial [" + i + "] to create CIC with ClientId: [" + m_listenerClientId + "] SUCCESS");

          break;
        }
        catch (Exception ex)
        {
          if (ProviderConfig.m_bTraceLevelPrivate)
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.SvcObj, OracleTraceClassName.ClientInitiatedConnection,
              OracleTraceFuncName.ReConnect, "Trial [" + i + "] to create CIC with ClientId: [" + m_listenerClientId + "] FAILED with Error: " + ex.Message);
          // Only the final failed attempt reports registration end. Earlier failures just move on
          // to the next, longer wait.
          if (CIC_MAX_CONNECT_RETRIES == i)
          {
            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.SvcObj, OracleTraceClassName.ClientInitiatedConnection,
                OracleTraceFuncName.ReConnect, "FAILED to create CIC with ClientId: [" + m_listenerClientId + "] after [" + i + "] attempts. All attempts failed..");
            //If re-connection has failed, then notify the user to re-register all subscriptions belonging to this CIC handle.
            NotifyRegistrationEndToAll();
            break;
          }
        }
        finally
        {
          // This exit trace runs once per attempt, not once per call.
          if (ProviderConfig.m_bTraceLevelPrivate)
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Exit,
              OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.ReConnect);
        }
      }
    }

    /// <summary>
    /// Tells every registration owned by this connection that it has ended, so the application can
    /// re-register. An unregister that fails does not prevent the end notification from being sent.
    /// </summary>
    internal void NotifyRegistrationEndToAll()
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Entry,
          OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.NotifyRegistrationEndToAll);

      try
      {
        if (m_cqnRegistrations != null && m_cqnRegistrations.Count > 0)
        {
          // The ids are snapshotted into an array for the loop count, but the ids themselves are
          // still read from m_cqnRegistrations by index.
          int[] saveRegIds = new int[m_cqnRegistrations.Count];
          m_cqnRegistrations.CopyTo(saveRegIds);
          for (int i = 0; i < saveRegIds.Length; i++)
          {
            //just try and unregister, dont wait for handling network failures.
            try
            {
              // Unregistering is tried only on a live connection. A dead connection would just
              // block on network errors.
              if (m_orclConnImpl.m_bConnected == true)
              {
                OracleNotificationManager.UnRegisterFromChangeNotification(m_orclConnImpl, m_cqnRegistrations[i], m_listenerClientId);
              }
            }
            catch (Exception ex)
            {
              if (ProviderConfig.m_bTraceLevelPrivate)
              {
                string s = string.Format("Internal unregister call failed for registration-id:{0} \n", m_cqnRegistrations[i]);
                s += "Exception Message: " + ex.Message;
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj,
                  OracleTraceClassName.OracleNotificationManager, OracleTraceFuncName.RegisterForChangeNotification, s);
              }
            }
            // The end notice is queued after the unregister attempt. The last-notification flag is
            // set with a null payload, and the type is CqnRegEnds.
            NotificationContext.EnqueueNotification(m_orclConnImpl, m_cqnRegistrations[i],
              m_orclConnImpl.m_marshallingEngine != null ? m_orclConnImpl.m_marshallingEngine.m_dbCharSetConv : null,
              (int)NotificationPayloadType.CqnRegEnds, 0, null, true);
          }
        }
      }
      catch
      {
        // eat the exception. Because any exception here will be unhandled and crash the process.
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Exit,
            OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.NotifyRegistrationEndToAll);
      }
    }

    /// <summary>
    /// This function will connect to the database side and start a thread to await any notification.
    /// </summary>
    internal void Connect()
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Entry,
          OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.Connect,
          "Attempting to create New Client Initiated Connection for Listener Client ID: " + m_listenerClientId);

      try
      {
        // A new connection object is created on every attempt, so the one a failed attempt leaves
        // behind is replaced, not reused.
        m_orclConnImpl = new OracleConnectionImpl();

        m_orclConnImpl.StartSecureCQNListener(m_opm);

        m_orclConnImpl.m_listenerClientId = m_listenerClientId;

        m_aqNotif = new TTC.TTCAQNotification(m_orclConnImpl);

        // KPDNR REQUEST
        m_aqNotif.SendRequest(TTC.TTCAQNotification.INIT_KPDNRREQ, m_listenerClientId);

        // The receive loop runs on a pool thread and gets this instance as its state. Connect
        // returns as soon as the request is sent.
        ThreadPool.QueueUserWorkItem(m_aqNotif.ReceiveResponse, this);
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Exit,
            OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.Connect);
      }
    }

    internal void ShutDownListener()
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Entry,
          OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.ShutDownListener,
          "SHUTDOWN Client Initiated Connection for Listener Client ID: " + m_listenerClientId);

      try
      {
        if (m_orclConnImpl != null)
        {
          if (m_aqNotif != null)
          {
            // The shutdown flag is set before Break, so the receive loop sees an intended stop
            // when its blocking read is interrupted.
            m_aqNotif.m_bShutDown = true;
          }

          // Break unblocks the socket read. Any exception from it is swallowed so that shutdown
          // never throws.
          m_orclConnImpl.m_oracleCommunication.Break(); //Interrupt the blocking socket read operation
        }
      }
      catch 
      {
        //eat the exception and return.
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.SvcObj | OracleTraceTag.Exit,
            OracleTraceClassName.ClientInitiatedConnection, OracleTraceFuncName.ShutDownListener);
      }
    }
  }
}
