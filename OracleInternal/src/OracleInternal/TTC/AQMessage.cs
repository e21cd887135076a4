/*
 * Decodes the properties of an AQ message from the marshalling engine's input stream into an
 * OracleAQMessage. Fields are read in a fixed wire order: priority, delay, expiration,
 * correlation, dequeue attempts, exception queue, state and enqueue time, followed by data that
 * depends on the version and a key-value section. The constructor must run first so that Receive
 * has a properties object to fill. GetAqMessageProperties then returns that same object. The
 * sender agent and the original message id come from the key-value section and are kept in fields
 * as well as copied into the properties.
 */
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

#nullable disable
namespace OracleInternal.TTC;

internal class AQMessage
{
  /// <summary>
  /// All reads come from this engine, and its negotiated TTC version decides which optional fields
  /// are present.
  /// </summary>
  private MarshallingEngine m_mEngine;
  internal OracleAQMessage properties;
  internal byte[] senderAgentName;
  internal int senderAgentNameLength;
  internal byte[] senderAgentAddress;
  internal int senderAgentAddressLength;
  internal byte senderAgentProtocol;
  internal byte[] originalMsgId;

  internal AQMessage(MarshallingEngine mEngine)
  {
    this.m_mEngine = mEngine;
    this.properties = new OracleAQMessage();
  }

  /// <summary>
  /// Every read advances the stream, so each field must be consumed in exactly this order,
  /// including values read only to be skipped, or every later field is misread.
  /// </summary>
  internal void Receive()
  {
    int priority = this.m_mEngine.UnmarshalSB4(false);
    int delay = this.m_mEngine.UnmarshalSB4(false);
    int expiration = this.m_mEngine.UnmarshalSB4(false);
    this.properties.m_priority = priority;
    this.properties.m_delay = delay;
    this.properties.m_expiration = expiration;
    // This is a length-prefixed string: a UB4 byte count followed by that many bytes, decoded with
    // the database character set. A count of zero leaves the property unset.
    int correlationLength = (int) this.m_mEngine.UnmarshalUB4(false, false);
    if (correlationLength > 0)
    {
      byte[] correlationBytes = new byte[correlationLength];
      int[] correlationRead = new int[1];
      this.m_mEngine.UnmarshalCLR(correlationBytes, 0, correlationRead, correlationBytes.Length, false);
      string correlation = this.m_mEngine.m_dbCharSetConv.ConvertBytesToString(correlationBytes, 0, correlationBytes.Length, (char[]) null, true);
      this.properties.m_correlation = correlation;
    }
    int deqAttempts = this.m_mEngine.UnmarshalSB4(false);
    this.properties.m_deqAttempts = deqAttempts;
    int exceptionQueueLength = (int) this.m_mEngine.UnmarshalUB4(false, false);
    if (exceptionQueueLength > 0)
    {
      byte[] exceptionQueueBytes = new byte[exceptionQueueLength];
      int[] exceptionQueueRead = new int[1];
      this.m_mEngine.UnmarshalCLR(exceptionQueueBytes, 0, exceptionQueueRead, exceptionQueueBytes.Length, false);
      string exceptionQueue = this.m_mEngine.m_dbCharSetConv.ConvertBytesToString(exceptionQueueBytes, 0, exceptionQueueBytes.Length, (char[]) null, true);
      this.properties.m_exceptionQueue = exceptionQueue;
    }
    int state = this.m_mEngine.UnmarshalSB4(false);
    this.properties.m_state = (OracleAQMessageState) state;
    // A positive SB4 marks that a 7-byte date follows. Otherwise no date bytes are sent and the
    // enqueue time stays unset.
    if (this.m_mEngine.UnmarshalSB4(false) > 0)
    {
      byte[] clr = new byte[7];
      int[] dateRead = new int[1];
      this.m_mEngine.UnmarshalCLR(clr, 0, dateRead, 7, false);
      if (clr != null)
      {
        OracleDate oracleDate = new OracleDate(clr);
        this.properties.m_enqueueTime = new OracleTimeStamp(oracleDate.Value).Value;
      }
    }
    // The transaction group is only on the wire when the negotiated version is 3 or higher.
    if (this.m_mEngine.NegotiatedTTCVersion >= (byte) 3)
    {
      int length = (int) this.m_mEngine.UnmarshalUB4(false, false);
      if (length > 0)
      {
        byte[] transactionGroupBytes = new byte[length];
        int[] transactionGroupRead = new int[1];
        this.m_mEngine.UnmarshalCLR(transactionGroupBytes, 0, transactionGroupRead, transactionGroupBytes.Length, false);
        string str = this.m_mEngine.m_dbCharSetConv.ConvertBytesToString(transactionGroupBytes, 0, transactionGroupBytes.Length, (char[]) null, true);
        this.properties.m_transactionGroup = str;
      }
    }
    int keyValueCount = (int) this.m_mEngine.UnmarshalUB4(false, false);
    if (keyValueCount > 0)
    {
      // One UB1 comes before the key-value array and is read only to advance the stream.
      this.m_mEngine.UnmarshalUB1(false, false);
      byte[][] packedMemory = new byte[keyValueCount][];
      int[] packedMemoryLengths = new int[keyValueCount];
      byte[][] packedControl = new byte[keyValueCount][];
      int[] keywords = new int[keyValueCount];
      this.m_mEngine.UnmarshalKPDKV(packedMemory, packedMemoryLengths, packedControl, keywords, false);
      // If a keyword appears more than once, the later entry overwrites the earlier one. Name and
      // address need a positive length, while protocol and original id need a non-empty control
      // array. Protocol keeps only the first byte of that array.
      for (int index = 0; index < keyValueCount; ++index)
      {
        if (keywords[index] == TTCAQMessage.ATTR_AGENT_NAME && packedMemory[index] != null && packedMemoryLengths[index] > 0)
        {
          this.senderAgentName = packedMemory[index];
          this.senderAgentNameLength = packedMemoryLengths[index];
        }
        if (keywords[index] == TTCAQMessage.ATTR_AGENT_ADDRESS && packedMemory[index] != null && packedMemoryLengths[index] > 0)
        {
          this.senderAgentAddress = packedMemory[index];
          this.senderAgentAddressLength = packedMemoryLengths[index];
        }
        if (keywords[index] == TTCAQMessage.ATTR_AGENT_PROTOCOL && packedControl[index] != null && packedControl[index].Length != 0)
          this.senderAgentProtocol = packedControl[index][0];
        if (keywords[index] == TTCAQMessage.ATTR_ORIGINAL_MSGID && packedControl[index] != null && packedControl[index].Length != 0)
          this.originalMsgId = packedControl[index];
      }
      string agentName = (string) null;
      string agentAddress = (string) null;
      if (this.senderAgentName != null)
        agentName = this.m_mEngine.m_dbCharSetConv.ConvertBytesToString(this.senderAgentName, 0, this.senderAgentName.Length, (char[]) null, true);
      if (this.senderAgentAddress != null)
        agentAddress = this.m_mEngine.m_dbCharSetConv.ConvertBytesToString(this.senderAgentAddress, 0, this.senderAgentAddress.Length, (char[]) null, true);
      // A sender agent is built only when an address was found, so a name with no address leaves
      // the sender null.
      OracleAQAgent oracleAqAgent = (OracleAQAgent) null;
      if (agentAddress != null)
        oracleAqAgent = new OracleAQAgent(agentName, agentAddress);
      this.properties.m_senderId = oracleAqAgent;
      this.properties.m_PreviousQueueMessageId = this.originalMsgId;
    }
    // At version 3 or higher, three UB4 values are read and discarded. Delivery mode follows at
    // version 4 or higher and the shard number at 16 or higher. Below 16 the method returns before
    // reading a shard number.
    if (this.m_mEngine.NegotiatedTTCVersion >= (byte) 3)
    {
      this.m_mEngine.UnmarshalUB4(false, false);
      this.m_mEngine.UnmarshalUB4(false, false);
      this.m_mEngine.UnmarshalUB4(false, false);
      if (this.m_mEngine.NegotiatedTTCVersion >= (byte) 4)
      {
        int deliveryMode = (int) this.m_mEngine.UnmarshalUB4(false, false);
        // A delivery mode of 0 is stored as 1. For example, a wire value of 0 becomes
        // (OracleAQMessageDeliveryMode)1, while a value of 2 passes through unchanged.
        if (deliveryMode == 0)
          deliveryMode = 1;
        this.properties.m_deliveryMode = (OracleAQMessageDeliveryMode) deliveryMode;
      }
      if (this.m_mEngine.NegotiatedTTCVersion < (byte) 16)
        return;
      int shardNum = (int) this.m_mEngine.UnmarshalUB4(false, false);
      this.properties.m_shardNum = shardNum;
    }
  }

  internal OracleAQMessage GetAqMessageProperties() => this.properties;
}
