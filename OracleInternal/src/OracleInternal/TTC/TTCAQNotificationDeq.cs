/*
 * Sends a dequeue acknowledgment call (function code 186) for AQ notifications and reads the
 * server's reply. SendAQEnomDequeue converts the client id and the queue names with the database
 * character set and stores them with the message and registration ids. WriteMessage then writes
 * the header, marshals the body and reads the response, in that order. The body carries one
 * TTCAQNotificationAck entry per registration id.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.Network;
using OracleInternal.ServiceObjects;

#nullable disable
namespace OracleInternal.TTC;

internal class TTCAQNotificationDeq : TTCFunction
{
  private byte[] clientIdBytes;
  private const short COMMIT_KPNAQDEQ = 1;
  private const short ROLLBACK_KPNAQDEQ = 2;
  private short opCode;
  private int noOfAck = 1;
  private long[] registrationIdArr;
  private byte[][] messageIdArr;
  private byte[][] queueNameBytesArr;
  private TTCAQNotificationAck notificationAck;

  internal TTCAQNotificationDeq(MarshallingEngine mEngine) : base(mEngine, (byte) 186, (byte) 0)
  {
    this.notificationAck = new TTCAQNotificationAck(mEngine);
    this.m_marshallingEngine = mEngine;
  }

  /// <summary>
  /// registrationIds sets the count, so messageIds and queues must have at least as many entries;
  /// any extra entries are ignored. An empty client id is sent the same way as a null one.
  /// </summary>
  internal void SendAQEnomDequeue(
    string clientId,
    short _opCode,
    byte[][] messageIds,
    long[] registrationIds,
    string[] queues)
  {
    if (clientId != null && clientId.Length != 0)
      this.clientIdBytes = this.m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(clientId, 0, clientId.Length, true);
    else
      this.clientIdBytes = (byte[]) null;
    this.opCode = _opCode;
    this.noOfAck = registrationIds.Length;
    this.messageIdArr = messageIds;
    this.registrationIdArr = registrationIds;
    this.queueNameBytesArr = new byte[this.noOfAck][];
    for (int index = 0; index < this.noOfAck; ++index)
    {
      if (queues[index] != null && queues[index].Length != 0)
        this.queueNameBytesArr[index] = this.m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(queues[index], 0, queues[index].Length, true);
      else
        this.queueNameBytesArr[index] = (byte[]) null;
    }
    this.WriteMessage();
  }

  internal void WriteMessage()
  {
    this.WriteFunctionHeader();
    this.Marshal();
    this.ReadResponse();
  }

  /// <summary>
  /// Scalar headers come first and the variable data after them. The client id length, the
  /// operation code and the entry count precede the client id bytes and the entries. The pointer
  /// markers tell the server whether the client id and the entry list are present.
  /// </summary>
  internal void Marshal()
  {
    if (this.clientIdBytes != null && this.clientIdBytes.Length != 0)
    {
      this.m_marshallingEngine.MarshalPointer();
      this.m_marshallingEngine.MarshalSWORD(this.clientIdBytes.Length);
    }
    else
    {
      this.m_marshallingEngine.MarshalNullPointer();
      this.m_marshallingEngine.MarshalSWORD(0);
    }
    this.m_marshallingEngine.MarshalUB1(this.opCode);
    if (this.noOfAck > 0)
    {
      this.m_marshallingEngine.MarshalPointer();
      this.m_marshallingEngine.MarshalUB4((long) this.noOfAck);
    }
    else
    {
      this.m_marshallingEngine.MarshalNullPointer();
      this.m_marshallingEngine.MarshalUB4(0L);
    }
    if (this.clientIdBytes != null && this.clientIdBytes.Length != 0)
      this.m_marshallingEngine.MarshalCHR(this.clientIdBytes);
    for (int index = 0; index < this.noOfAck; ++index)
      this.notificationAck.Send(this.queueNameBytesArr[index], this.registrationIdArr[index], this.messageIdArr[index]);
  }

  /// <summary>
  /// Reads reply records until an error record or an end-of-call record ends the loop. Record type
  /// 8 is skipped, and type 23 is handed to the piggyback handler.
  /// </summary>
  internal void ReadResponse()
  {
    if (ProviderConfig.m_bTraceLevelPrivate)
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Method_131328, OracleTraceClassName.TTCAQNotificationDeq, OracleTraceFuncName.ReadResponse, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
    bool flag = false;
    try
    {
      this.m_marshallingEngine.TTCErrorObject.Initialize();
      while (!flag)
      {
        try
        {
          switch (this.m_marshallingEngine.UnmarshalUB1(false, false))
          {
            case 4:
              flag = true;
              this.m_marshallingEngine.TTCErrorObject.ReadErrorMessage(false);
              // Error code 1403 is not raised: the error object is cleared, and the loop still
              // ends.
              if (this.m_marshallingEngine.TTCErrorObject.ErrorCode == 1403)
              {
                this.m_marshallingEngine.TTCErrorObject.Initialize();
                continue;
              }
              OracleConnectionImpl.CheckForAnyErrorFromDB(this.m_marshallingEngine.TTCErrorObject);
              continue;
            case 8:
              continue;
            case 9:
              // The end-of-call status and the ECID sequence number are only present when the
              // matching capability was negotiated.
              if (this.m_marshallingEngine.HasEOCSCapability)
                this.m_marshallingEngine.m_endOfCallStatus = this.m_marshallingEngine.UnmarshalUB4(false, false);
              if (this.m_marshallingEngine.HasFSAPCapability)
                this.m_marshallingEngine.m_endToEndECIDSequenceNumber = this.m_marshallingEngine.UnmarshalUB2(false, false);
              flag = true;
              continue;
            case 23:
              this.ProcessServerSidePiggybackFunction(false);
              continue;
            default:
              // This is thrown inside the inner try, so it reaches the general catch below. That
              // handler breaks and resets the connection and keeps reading.
              throw new Exception("TTC error");
          }
        }
        catch (NetworkException ex)
        {
          // Only error 3111 is handled here: the reset is processed, any pending database error is
          // raised, and otherwise the loop goes on. Other network errors are rethrown to the outer
          // handler.
          if (ex.ErrorCode != 3111)
            throw;
          this.m_marshallingEngine.ProcessReset(false);
          OracleConnectionImpl.CheckForAnyErrorFromDB(this.m_marshallingEngine.TTCErrorObject);
        }
        catch (Exception ex)
        {
          if (this.m_marshallingEngine.m_oraBufRdr != null)
            this.m_marshallingEngine.m_oraBufRdr.ClearState();
          // A failure before the loop has finished breaks and resets the connection, and the loop
          // keeps reading. Once the loop has finished, the exception is rethrown, for example when
          // the database error check throws.
          if (!flag)
          {
            this.m_marshallingEngine.m_oracleCommunication.Break();
            this.m_marshallingEngine.m_oracleCommunication.Reset();
          }
          else
            throw;
        }
      }
    }
    catch (Exception ex)
    {
      OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Exception_268566528, OracleTraceClassName.TTCAQNotificationDeq, OracleTraceFuncName.ReadResponse, ex);
      throw;
    }
    finally
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.MethodEnd_131584, OracleTraceClassName.TTCAQNotificationDeq, OracleTraceFuncName.ReadResponse, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
    }
  }
}
