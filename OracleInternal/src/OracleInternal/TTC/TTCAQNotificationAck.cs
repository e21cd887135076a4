/*
 * Writes one notification acknowledgment entry: the queue name as a length and bytes, the
 * registration id as a UB4, and the last received message id as a length and bytes. Send only
 * stores its arguments and marshals them; it reads no response.
 */
#nullable disable
namespace OracleInternal.TTC;

internal class TTCAQNotificationAck
{
  internal byte[] acknowledgmentQueue;
  internal long acknowledgementRegistrationId;
  internal byte[] lastReceivedMessageId;
  private MarshallingEngine m_marshallingEngine;

  internal TTCAQNotificationAck(MarshallingEngine mar) => this.m_marshallingEngine = mar;

  internal void Send(
    byte[] _acknowledgmentQueue,
    long _acknowledgementRegistrationId,
    byte[] _lastReceivedMessageId)
  {
    this.acknowledgmentQueue = _acknowledgmentQueue;
    this.acknowledgementRegistrationId = _acknowledgementRegistrationId;
    this.lastReceivedMessageId = _lastReceivedMessageId;
    this.Marshal();
  }

  internal void Marshal()
  {
    // A null array and an empty array are both sent as length 0 with no bytes, so the receiver
    // sees the two cases the same way.
    if (this.acknowledgmentQueue != null && this.acknowledgmentQueue.Length != 0)
    {
      this.m_marshallingEngine.MarshalSWORD(this.acknowledgmentQueue.Length);
      this.m_marshallingEngine.MarshalCLR(this.acknowledgmentQueue, 0, this.acknowledgmentQueue.Length);
    }
    else
      this.m_marshallingEngine.MarshalSWORD(0);
    this.m_marshallingEngine.MarshalUB4(this.acknowledgementRegistrationId);
    if (this.lastReceivedMessageId != null && this.lastReceivedMessageId.Length != 0)
    {
      this.m_marshallingEngine.MarshalSWORD(this.lastReceivedMessageId.Length);
      this.m_marshallingEngine.MarshalCLR(this.lastReceivedMessageId, 0, this.lastReceivedMessageId.Length);
    }
    else
      this.m_marshallingEngine.MarshalSWORD(0);
  }
}
