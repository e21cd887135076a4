/*
 * Turns the settings for an AQ array enqueue or dequeue call into wire values and writes them
 * through a MarshallingEngine. The constructor calls InitCommon and then InitFlag. Together they
 * convert the queue name, message attributes, recipients, dequeue options and an optional
 * transformation into database-charset byte arrays, and they compute the aqiflg bit set, all kept
 * in fields. Marshal then writes the whole parameter list in a fixed order, while MarshalHeader,
 * MarshalData and MarshalDone write separate sections and writeFirst, writeNext and writeLast
 * write payload pieces. Every marshal method reads fields the constructor fills, so construction
 * must come first.
 */
using System;
using System.IO;

namespace OracleInternal.TTC
{
	//TTI holder for aq array functions - architected like TTCProcParams
	/// <summary>
	/// TTCAQArrayInParams class.
	/// Handles Marshalling of Aq data to server in a aq array call.
	/// </summary>
	class TTCAQArrayInParams
	{
		// MarshallingEngine object used to MarshallData/UnMarshallData 
		private MarshallingEngine m_marshallingEngine;

		/// <summary>
		/// Version written right after the type OID. The constructor overwrites it with _version
		/// for both enqueue and dequeue.
		/// </summary>
		int aqiver = 1;
		/// <summary>
		/// aqm is reset and refilled by MarshalAQM each time it runs. It is built around the same
		/// toh instance that MarshalData and Marshal initialise for object payloads.
		/// </summary>
		internal TTCAQMessage		aqm;
		internal TTCtoh				toh;
		Oracle.ManagedDataAccess.Client.OracleAQMessage messageProperties;
		Oracle.ManagedDataAccess.Client.OracleAQEnqueueOptions aqEnqueueOptions;
		Oracle.ManagedDataAccess.Client.OracleAQDequeueOptions aqDequeueOptions;
		/// <summary>
		/// Compared against AQTTC_ENQUEUE (1) and AQTTC_DEQUEUE (2). The constructor and InitFlag
		/// treat any value other than 1 as a dequeue.
		/// </summary>
		int aqxaqopt;	//Enque/Dequeue

		/// <summary>
		/// Correlation and exception-queue names in the database charset. They are filled only for
		/// an enqueue with a non-null message and are null otherwise.
		/// </summary>
		byte[] aqmcorBytes;
		byte[] aqmeqnBytes;
		byte[] senderAgentName;
		byte[] senderAgentAddress;
		byte   senderAgentProtocol;
		byte[] queueNameBytes;
		/// <summary>
		/// Recipients from the message, flattened by InitCommon into the three parallel KPDKV
		/// arrays below.
		/// </summary>
		Oracle.ManagedDataAccess.Client.OracleAQAgent[]	attrRecipientList;
		/// <summary>
		/// Recipient i uses slots 3i (name text), 3i+1 (address text) and 3i+2 (one zero byte of
		/// binary). Each keyword equals its slot index, so two recipients give six entries with
		/// keywords 0 through 5.
		/// </summary>
		byte[][]	recipientTextValues = null;
		byte[][]	recipientBinaryValues = null;
		int[]		recipientKeywords = null;
		byte[] consumerNameBytes = null;
		byte[] correlationBytes = null;
		byte[] conditionBytes = null;
		/// <summary>
		/// Either 0 or 1. It is 1 only when the options carry a non-empty transformation string.
		/// </summary>
		int nbExtensions;
		byte[][]	extensionTextValues = null;
		byte[][]	extensionBinaryValues = null;
		int[]		extensionKeywords = null;
		// Flags for Transaction Layer
		internal const int AQIVER_DEFAULT = 1;
		/// <summary>
		/// Candidate values for aqiver; the constructor takes the caller's _version as given.
		/// </summary>
		internal const int AQIVER_12_2 = 2;
		internal const int AQIVER_12_1 = 1;
		/// <summary>
		/// For enqueue, messageData is the message's m_payloadInBytes. For both operations,
		/// messageOid is the _tdo type id that Marshal and MarshalHeader write.
		/// </summary>
		byte[] messageOid;
		byte[] messageData;
		internal bool isRawQueue;
		internal bool isJSONQueue;
		internal const int   AQTTC_ENQ_STREAMING_DISABLED = 0;
		internal const int   AQTTC_ENQ_STREAMING_ENABLED = 1;
		/// <summary>
		/// When set, InitFlag and Marshal OR AQIFLG_STREAM_ENABLE into aqiflg.
		/// </summary>
		private bool bStreamingMode;							// True if StreamingMode ON 
		/// <summary>
		/// setBlockSize only accepts positive values, so this stays 8192 or the last positive size
		/// given.
		/// </summary>
		private int blockSize = 8192;							// Read from the stream in blocks of this size.
		private StreamReader payloadStream;                     // Streaming data source
		// Payload piece
		internal const int   AQTCC_OCI_ONE_PIECE = 0;			// OCI_ONE_PIECE.			Must be Unchanged
		internal const int   AQTCC_OCI_FIRST_PIECE = 1;			// OCI_FIRST_PIECE.			Must be Unchanged
		internal const int   AQTCC_OCI_NEXT_PIECE = 2;			// OCI_NEXT_PIECE.			Must be Unchanged
		internal const int   AQTCC_OCI_LAST_PIECE = 3;			// OCI_LAST_PIECE.			Must be Unchanged

		// Operation codes
		private const int AQTTC_ENQUEUE = 1;
		private const int AQTTC_DEQUEUE = 2;

		// Flag values
		private const int AQIFLG_STREAM_DISABLE = 0;
		/// <summary>
		/// These bits are OR-ed into aqiflg. AQIFLG_STREAM_DISABLE is 0, so OR-ing it leaves the
		/// value unchanged. An auto-commit buffered enqueue gives 32 | 2 = 34.
		/// </summary>
		private const int AQIFLG_STREAM_ENABLE = 1;
		private const int AQIFLG_BUFFERED = 2;
		private const int AQIFLG_PERS_OR_BUFF = 16;
		private const int AQIAPI_AUTOCOMMIT = 32;

		//Combined view of various flags to TTI
		internal int aqiflg = 0;

		/// <summary>
		/// While false, MarshalData writes the message attribute block through MarshalAQM.
		/// </summary>
		private bool lcrx2y = false;

		/// <summary>
		/// Chooses where the visibility and tag fields go. When true, MarshalHeader writes them;
		/// when false, MarshalData does. Either way they are written once. MarshalHeader reads
		/// aqEnqueueOptions in this case.
		/// </summary>
		bool useEnqOpt = true;

		//autocommit mode for normal queue operation
		internal bool m_autoCommit = false;

		/// <summary>
		/// Constructor.
		/// <param name="mEngine">Marshalling engine.</param>
		/// <param name="_aqxaqopt">Enqueue or dequeue operation</param>
		/// <param name="_queueName">Queue name</param>
		/// </summary>
		internal TTCAQArrayInParams(MarshallingEngine mEngine,
									int _aqxaqopt,
									string _queueName,
									Oracle.ManagedDataAccess.Client.OracleAQEnqueueOptions _aqEnqueueOptions,
									Oracle.ManagedDataAccess.Client.OracleAQMessage _messageProperties,
									Oracle.ManagedDataAccess.Client.OracleAQDequeueOptions _aqDequeueOptions,
									byte[] _tdo,
									int _version,
									bool _isRawQueue,
									bool _autoCommit)
		{
			// Saved before InitFlag runs, because InitFlag turns it into the AQIAPI_AUTOCOMMIT
			// bit.
			m_autoCommit = _autoCommit;
			string clientTransformationProperty = null;

			// Must run first: it sets m_marshallingEngine, which every charset conversion below
			// uses, and aqxaqopt, which picks the branch.
			InitCommon(mEngine, _aqxaqopt, _queueName, _messageProperties);

			if(aqxaqopt == AQTTC_ENQUEUE)
			{
				aqEnqueueOptions = _aqEnqueueOptions;
				// _messageProperties is dereferenced here, so an enqueue needs a message object
				// even though InitCommon accepts null.
				messageData = _messageProperties.m_payloadInBytes;
				messageOid = _tdo;

				aqiver = _version;

				isRawQueue = _isRawQueue;
				// For enqueue, the raw flag comes from the caller and only the JSON flag is
				// derived from the type id. The dequeue branch derives both by comparing _tdo with
				// RAW_TOID and JSON_TOID.
				isJSONQueue = Oracle.ManagedDataAccess.Client.OracleAQMessage.CompareToid(_tdo,
					Oracle.ManagedDataAccess.Client.OracleAQMessage.JSON_TOID);

				clientTransformationProperty = _aqEnqueueOptions.m_transformation;
			}
			else
			{
				messageOid = _tdo;

				aqiver = _version;
	
				isRawQueue = Oracle.ManagedDataAccess.Client.OracleAQMessage.CompareToid(_tdo,
					Oracle.ManagedDataAccess.Client.OracleAQMessage.RAW_TOID);
				isJSONQueue = Oracle.ManagedDataAccess.Client.OracleAQMessage.CompareToid(_tdo,
					Oracle.ManagedDataAccess.Client.OracleAQMessage.JSON_TOID);

				aqDequeueOptions = _aqDequeueOptions;

				// Each dequeue filter string (consumer, correlation, condition) is converted only
				// when it is non-empty. Null or empty leaves the byte field null, so Marshal sends
				// a null DALC for it.
				string stringAttr = aqDequeueOptions.m_consumerName;
				if(stringAttr != null && stringAttr.Length > 0)
				{
					consumerNameBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(stringAttr, 0, 
						stringAttr.Length, true);
				}
				else
					consumerNameBytes = null;

				stringAttr = aqDequeueOptions.m_correlation;
				if(stringAttr != null && stringAttr.Length > 0)
				{
					correlationBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(stringAttr, 0, 
						stringAttr.Length, true);
				}
				else
					correlationBytes = null;

				stringAttr = aqDequeueOptions.m_condition;
				if(stringAttr != null && stringAttr.Length > 0)
				{
					conditionBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(stringAttr, 0, 
						stringAttr.Length, true);
				}
				else
					conditionBytes = null;

				clientTransformationProperty = aqDequeueOptions.m_transformation;
			}

			// The transformation from whichever options object applied becomes one KPDKV
			// extension. It has text only, a null binary value and keyword 196.
			if(clientTransformationProperty != null && clientTransformationProperty.Length > 0)
			{
				nbExtensions = 1;
				extensionTextValues = new byte[nbExtensions][];
				extensionBinaryValues = new byte[nbExtensions][];
				extensionKeywords = new int[nbExtensions];
				extensionTextValues[0] = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(clientTransformationProperty, 0, 
					clientTransformationProperty.Length, true);
				extensionBinaryValues[0] = null;
				extensionKeywords[0] = 196;
			}
			else
				nbExtensions = 0;

			// Runs last because it reads the options objects and aqxaqopt set above.
			InitFlag();
		}
		

		/// <summary>Initialization common to enqueue/dequeue</summary>
		internal void InitCommon(
			MarshallingEngine mEngine,
			int _aqxaqopt,
			string _queueName,
			Oracle.ManagedDataAccess.Client.OracleAQMessage _messageProperties)
		{
			// Stores the engine that all later conversions and marshal calls use, plus the
			// operation code.
			m_marshallingEngine = mEngine;
			aqxaqopt = _aqxaqopt;

			// A fresh type header and message block for each instance. aqm is given this same toh.
			toh = new TTCtoh(mEngine);
			aqm = new TTCAQMessage(mEngine, toh);

			messageProperties = _messageProperties;

			//This part applies to enqueue only for success cases of enqueue.
			if(aqxaqopt == AQTTC_ENQUEUE && messageProperties != null)
			{
				messageProperties = _messageProperties;

				// Message attributes are converted only on this enqueue path. The else branch
				// clears them, so a dequeue never sends stale correlation or sender values.
				string stringAttr = messageProperties.m_correlation;

				if(stringAttr != null && stringAttr.Length > 0)
				{
					aqmcorBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(stringAttr, 0, 
						stringAttr.Length, true);
				}
				else
					aqmcorBytes = null;

				stringAttr = messageProperties.m_exceptionQueue;
				if(stringAttr != null && stringAttr.Length > 0)
				{
					aqmeqnBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(stringAttr, 0, 
						stringAttr.Length, true);
				}
				else
					aqmeqnBytes = null;

				// Name and address are converted separately, and a null one leaves its byte field
				// null. senderAgentProtocol is not taken from the agent, so it keeps 0.
				Oracle.ManagedDataAccess.Client.OracleAQAgent senderAgent= messageProperties.m_senderId;
				if(senderAgent != null)
				{
					if(senderAgent.m_name != null)
					{
						senderAgentName = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(
							senderAgent.m_name, 0, 
							senderAgent.m_name.Length, true);
					}
					else
						senderAgentName = null;

					if(senderAgent.m_address != null)
					{
						senderAgentAddress = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(
							senderAgent.m_address, 0, 
							senderAgent.m_address.Length, true);
					}
					else
						senderAgentAddress = null;
				}
				else
				{
					senderAgentName = null;
					senderAgentAddress = null;
					senderAgentProtocol = 0;
				}

				// Arrays are sized at three slots per recipient. Name and address slots stay null
				// when the agent lacks that value.
				attrRecipientList = messageProperties.m_recipients;
				if(attrRecipientList != null && attrRecipientList.Length > 0)
				{
					recipientTextValues = new byte[attrRecipientList.Length*3][];
					recipientBinaryValues = new byte[attrRecipientList.Length*3][];
					recipientKeywords = new int[attrRecipientList.Length*3];

					for(int i=0; i < attrRecipientList.Length; i++)
					{
						if(attrRecipientList[i].m_name != null)
						{
							recipientTextValues[3*i] = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(attrRecipientList[i].m_name, 
								0, attrRecipientList[i].m_name.Length, true);
						}
						if(attrRecipientList[i].m_address != null)
						{
							recipientTextValues[3*i+1] = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(attrRecipientList[i].m_address, 
								0, attrRecipientList[i].m_address.Length, true);
						}

						recipientBinaryValues[3*i+2] = new byte[1];
						recipientBinaryValues[3*i+2][0] = 0;
						recipientKeywords[3*i] = 3*i;
						recipientKeywords[3*i + 1] = 3*i+1;
						recipientKeywords[3*i + 2] = 3*i+2;
					}
				}
			}
			else
			{
				aqmcorBytes = null;
				aqmeqnBytes = null;
				senderAgentName = null;
				senderAgentAddress = null;
				senderAgentProtocol = 0;
			}

			// A null or empty queue name leaves queueNameBytes null. MarshalHeader then writes
			// only a zero length, and Marshal writes a null DALC.
			if(_queueName != null && _queueName.Length > 0)
			{
				queueNameBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(_queueName, 0, 
					_queueName.Length, true);
			}
			else
			{
				queueNameBytes = null;
			}
		}

		/// <summary>
		/// Rebuilds aqiflg from 0. Enqueue can set 32 (auto-commit), 2 (buffered) and 1
		/// (streaming). Dequeue can set 32 and then 2 or 16, never both, because of the else-if. An
		/// auto-commit dequeue in PersistentOrBuffered mode yields 32 | 16 = 48.
		/// </summary>
		internal void InitFlag()
		{
			aqiflg = 0;
			if(aqxaqopt == AQTTC_ENQUEUE)
			{
				if(m_autoCommit)
					aqiflg = AQIAPI_AUTOCOMMIT;

				if(aqEnqueueOptions.m_deliveryMode == 
					Oracle.ManagedDataAccess.Client.OracleAQMessageDeliveryMode.Buffered)
				{
					aqiflg |= AQIFLG_BUFFERED;
				}

				if(bStreamingMode)
				{
					aqiflg |= AQIFLG_STREAM_ENABLE;			// Enable STREAMING
				}
				else
				{
					aqiflg |= AQIFLG_STREAM_DISABLE;		// Disable STREAMING
				}
			}
			else
			{
				if(m_autoCommit)
					aqiflg = AQIAPI_AUTOCOMMIT;

				if(aqDequeueOptions.m_deliveryMode == 
					Oracle.ManagedDataAccess.Client.OracleAQMessageDeliveryMode.Buffered)
				{
					aqiflg |= AQIFLG_BUFFERED;
				}
				else if(aqDequeueOptions.m_deliveryMode == 
					Oracle.ManagedDataAccess.Client.OracleAQMessageDeliveryMode.PersistentOrBuffered)
				{
					aqiflg |= AQIFLG_PERS_OR_BUFF;
				}
			}
		}

		internal void MarshalPropagation()
		{
			// Since aqdfxlsn is null, only the empty DALC is written and the extra SWORD branch
			// below is skipped.
			byte[] aqdfxlsn = null;
			// LSCN
			m_marshallingEngine.MarshalDALC(aqdfxlsn);
			// UB8 - Extended part of LSCN
			if (aqdfxlsn != null)
			{
				m_marshallingEngine.MarshalSWORD(0);
			}
		}

		/// <summary>Common Oracle Header</summary>
		internal void MarshalHeader()
		{
			// Writes the value 6, then the queue name as length and characters, then the type OID,
			// the version and the flag bits, in that order.
			m_marshallingEngine.MarshalUB1(6);

			//Need these.
			if(queueNameBytes != null && queueNameBytes.Length > 0)
			{
				m_marshallingEngine.MarshalSWORD(queueNameBytes.Length);
				m_marshallingEngine.MarshalCHR(queueNameBytes);
			}
			else
				m_marshallingEngine.MarshalSWORD(0);

			m_marshallingEngine.MarshalB1Array(messageOid);
			m_marshallingEngine.MarshalUB2(aqiver);

			m_marshallingEngine.MarshalUB4(aqiflg);

			//HEADER::Enqueue || HEADER::Dequeue
			if(useEnqOpt)
				{
				// Visibility is cast to int and sent as SB4. This path dereferences
				// aqEnqueueOptions.
				m_marshallingEngine.MarshalSB4((int)aqEnqueueOptions.m_visibility);
				byte[] rettag = null;
				if(rettag != null && rettag.Length > 0)
				{
					m_marshallingEngine.MarshalSWORD(rettag.Length);
					m_marshallingEngine.MarshalB1Array(rettag);
				}
				else
					m_marshallingEngine.MarshalSWORD(0);
					
				m_marshallingEngine.MarshalSWORD(0);
				//KPDKV for extensions.
				if(nbExtensions > 0)
				{
					// The extension count is followed by its KPDKV entries only when it is
					// non-zero; otherwise only the zero count is written.
					m_marshallingEngine.MarshalSWORD(nbExtensions);
					//Now marshal the KPDKV
					m_marshallingEngine.MarshalKPDKV(extensionTextValues, extensionBinaryValues, extensionKeywords);
				}
				else
					m_marshallingEngine.MarshalSWORD(0);  //Open a place for extensions.

				m_marshallingEngine.MarshalSB4(0);							//For futures.
			}

		}

		internal void MarshalData()
		{
			int length;

			// Writes the value 7 and the flags again, then the attributes, recipients and payload.
			m_marshallingEngine.MarshalUB1(7);
			m_marshallingEngine.MarshalUB4(aqiflg);

			if(!lcrx2y)
				MarshalAQM();

			// Reads recipients straight from messageProperties, so it must be non-null. The count
			// of 3 × recipients matches the triple arrays filled by InitCommon.
			Oracle.ManagedDataAccess.Client.OracleAQAgent[] attrRecipientList = messageProperties.m_recipients;
			if(attrRecipientList != null && attrRecipientList.Length > 0)
			{
				m_marshallingEngine.MarshalSWORD(attrRecipientList.Length*3);
				//Now marshal the KPDKV
				m_marshallingEngine.MarshalKPDKV(recipientTextValues, recipientBinaryValues, recipientKeywords);
			}
			else
				m_marshallingEngine.MarshalSWORD(0);

			// The alternative home for the visibility block when useEnqOpt is false, so that
			// MarshalHeader skips it.
			if(!useEnqOpt)
			{
				m_marshallingEngine.MarshalSB4((int)aqEnqueueOptions.m_visibility);

				byte[] rettag = null;
				if(rettag != null && rettag.Length > 0)
				{
					m_marshallingEngine.MarshalSWORD(rettag.Length);
					m_marshallingEngine.MarshalB1Array(rettag);
				}
				else
					m_marshallingEngine.MarshalSWORD(0);
				m_marshallingEngine.MarshalSWORD(0);
			}

			//Actual Message Data here
			if(messageData != null)
				length = messageData.Length;
			else
				length = 0;

			// Three payload encodings are possible. JSON sends a quasi-locator built from the
			// payload length (its UB4 length, then its bytes) and then the payload. Other non-raw
			// queues send the toh type header built from OID and length, then the bytes. Raw
			// queues send a UB4 length and then the bytes.
			if(isJSONQueue)
			{
				int payloadLength = messageData != null ? messageData.Length : 0;
				byte[] qlocbytes = TTCLob.CreateQuasiLocator(payloadLength);

				m_marshallingEngine.MarshalUB4(qlocbytes.Length);
				m_marshallingEngine.MarshalB1Array(qlocbytes);
				m_marshallingEngine.MarshalCLR(messageData, 0, payloadLength);
			}
			else if(!isRawQueue)
			{
				toh.Init(messageOid, length);
				toh.Marshal(m_marshallingEngine);

				if(messageData != null)				
					m_marshallingEngine.MarshalCLR(messageData, 0, length);
			}
			else
			{
				m_marshallingEngine.MarshalUB4(length);
				m_marshallingEngine.MarshalB1Array(messageData);
			}
		}

		/// <summary>
		/// Called by both MarshalData and Marshal. Priority, delay, expiration, original id and
		/// shard come from the message only when it exists. The byte fields are copied either way,
		/// and are null for dequeue.
		/// </summary>
		private void MarshalAQM()
		{
			aqm.initToDefaultValues();

			if(messageProperties != null)
			{
				aqm.aqmpri = messageProperties.m_priority;
				aqm.aqmdel = messageProperties.m_delay;
				aqm.aqmexp = messageProperties.m_expiration;
				aqm.originalMsgId = messageProperties.m_originalMessageId;
				aqm.aqmshardNum = messageProperties.m_shardNum;
			}
			aqm.aqmcorBytes = aqmcorBytes;
			aqm.aqmeqnBytes = aqmeqnBytes;
			aqm.senderAgentName = senderAgentName;
			aqm.senderAgentAddress = senderAgentAddress;
			aqm.senderAgentProtocol = senderAgentProtocol;

			aqm.Marshal();
		}

		internal void MarshalDone()
		{
			m_marshallingEngine.MarshalUB1(9);
		}

		private void setStreamingMode(bool flag)
		{
			bStreamingMode = flag;
		}

		/// <summary>
		/// A zero or negative size is ignored, which keeps the previous block size.
		/// </summary>
		private void setBlockSize(int _blockSize)
		{
			if (_blockSize > 0)
			{
				blockSize = _blockSize;
			}
		}

		private void setInputStream(StreamReader inputStream)
		{
			payloadStream = inputStream;
		}

		/// <summary>
		/// Write the first string.
		/// </summary>
		/// <param name="_byteArray">string as bytes array</param>
		/// <param name="length">string length</param>

		internal void writeFirst(byte[] _byteArray, int length)
		{
			// Each piece is written as its flag, an SB8 length and the first length bytes of the
			// array, so length must not exceed the array size.
			m_marshallingEngine.MarshalUB1(AQTCC_OCI_FIRST_PIECE);			// OCI Flag = AQTCC_OCI_FIRST_PIECE
			m_marshallingEngine.MarshalSB8(length);							// Length : Length of this piece in bytes for marshalling buffer.
			m_marshallingEngine.MarshalB1Array(_byteArray, 0, length);		// Byte stream : an actual as piece
		}

		/// <summary>
		/// Write next strings.
		/// </summary>
		/// <param name="_byteArray">string as bytes array</param>
		/// <param name="length">string length</param>

		internal void writeNext(byte[] _byteArray, int length)
		{
			// Same layout as writeFirst but flagged as a middle piece. Calls are expected to go
			// first, then any number of next pieces, then last.
			m_marshallingEngine.MarshalUB1(AQTCC_OCI_NEXT_PIECE);			// OCI Flag = OCI_NEXT_PIECE
			m_marshallingEngine.MarshalSB8(length);							// Length : Length of this piece in bytes for marshalling buffer.
			m_marshallingEngine.MarshalB1Array(_byteArray, 0, length);		// Byte stream : an actual as piece
		}

		/// <summary>
		/// Write the last string.
		/// </summary>
		/// <param name="_byteArray">string as bytes array</param>
		/// <param name="length">string length</param>

		internal void writeLast(byte[] _byteArray, int length)
		{
			// Any length of 0 or less writes only the last-piece flag and an SB8 zero, with no
			// bytes.
			if(length > 0)
			{
				m_marshallingEngine.MarshalUB1(AQTCC_OCI_LAST_PIECE);	// OCI Flag : Last piece.
				m_marshallingEngine.MarshalSB8(length);					// Length : Length of this piece in bytes for marshalling buffer.
				m_marshallingEngine.MarshalB1Array(_byteArray, 0, length);	// Byte stream : an actual as piece
			}
			else
			{
				m_marshallingEngine.MarshalUB1(AQTCC_OCI_LAST_PIECE);	// OCI Flag : Last piece.
				m_marshallingEngine.MarshalSB8(0);					// Marshal Zero. The server side don't expect the data for input parameter terminated with zero byte.
			}
		}

		/// <summary>Marshals the parameters of the aq array call</summary>
		internal void Marshal()
		{	
			// Writes every positional parameter for both operations. Fields that do not apply to
			// the current operation are written as zero or null so later positions stay aligned;
			// for example, an enqueue writes a zero SWORD where a dequeue writes the consumer
			// name.
			m_marshallingEngine.MarshalDALC(queueNameBytes);

			MarshalAQM();
			// Same recipient count and KPDKV as MarshalData, so messageProperties must be non-null
			// here too.
			Oracle.ManagedDataAccess.Client.OracleAQAgent[] attrRecipientList = messageProperties.m_recipients;
			if(attrRecipientList != null && attrRecipientList.Length > 0)
			{
				m_marshallingEngine.MarshalSWORD(attrRecipientList.Length*3);
				//Now marshal the KPDKV
				m_marshallingEngine.MarshalKPDKV(recipientTextValues, recipientBinaryValues, recipientKeywords);
			}
			else
				m_marshallingEngine.MarshalSWORD(0);

			if(aqxaqopt == AQTTC_DEQUEUE)
				m_marshallingEngine.MarshalDALC(consumerNameBytes);
			else
				m_marshallingEngine.MarshalSWORD(0);

			// Dequeue mode and navigation mode are cast to int. An enqueue sends SB4 zeros in both
			// places.
			if(aqxaqopt == AQTTC_DEQUEUE)
				m_marshallingEngine.MarshalSB4((int)aqDequeueOptions.m_dequeueMode);
			else
				m_marshallingEngine.MarshalSB4(0);
			if(aqxaqopt == AQTTC_DEQUEUE)
				m_marshallingEngine.MarshalSB4((int)aqDequeueOptions.m_navigationMode);
			else
				m_marshallingEngine.MarshalSB4(0);

			//These two can go to header also - but no harm here.
			if(aqxaqopt == AQTTC_ENQUEUE)
				m_marshallingEngine.MarshalSB4((int)aqEnqueueOptions.m_visibility);
			else
				m_marshallingEngine.MarshalSB4((int)aqDequeueOptions.m_visibility);

			// The dequeue wait value is sent as is; an enqueue sends 0.
			if(aqxaqopt == AQTTC_DEQUEUE)
				m_marshallingEngine.MarshalSB4(aqDequeueOptions.m_wait);
			else
				m_marshallingEngine.MarshalSB4(0);

			// Only a dequeue sends a message id, taken from messageProperties.m_messageId. An
			// enqueue sends a null DALC.
			byte[] messageId = null;
			if(aqxaqopt == AQTTC_DEQUEUE)
			{
				messageId = messageProperties.m_messageId;
			}
			m_marshallingEngine.MarshalDALC(messageId);

			if(aqxaqopt == AQTTC_DEQUEUE)
				m_marshallingEngine.MarshalDALC(correlationBytes);
			else
				m_marshallingEngine.MarshalSWORD(0);

			// conditionBytes is filled only by the dequeue constructor branch, so an enqueue sends
			// null here.
			m_marshallingEngine.MarshalDALC(conditionBytes);
			m_marshallingEngine.MarshalSWORD(0);

			byte[] consumerTransformation = null;
			if (aqxaqopt == AQTTC_ENQUEUE)
			{
				consumerTransformation = null;
			}

			m_marshallingEngine.MarshalDALC(consumerTransformation);

			// The zero after the transformation differs in width: SWORD for enqueue, SB4 for
			// dequeue.
			if(aqxaqopt == AQTTC_ENQUEUE)
				m_marshallingEngine.MarshalSWORD(0);
			else
				m_marshallingEngine.MarshalSB4(0);

			// OBJECT TYPE DATA.
			m_marshallingEngine.MarshalDALC(messageOid);
			// Version follows the OID, as in MarshalHeader.
			m_marshallingEngine.MarshalUB2(aqiver);

			// An enqueue with data on a non-raw queue sends the length, the toh header, the bytes
			// and a zero UB4. An enqueue with data on a raw queue writes nothing here. An enqueue
			// with no data sends a zero and a null DALC. A dequeue sends a zero and a zero UB4.
			if (aqxaqopt == AQTTC_ENQUEUE)
			{
				if(messageData != null)
				{
					if(!isRawQueue)
					{
						m_marshallingEngine.MarshalSWORD(messageData.Length);
						toh.Init(messageOid, messageData.Length);
						toh.Marshal(m_marshallingEngine);
						m_marshallingEngine.MarshalCLR(messageData, 0, messageData.Length);
						m_marshallingEngine.MarshalUB4(0);			//NULL toid.					
					}
					//else - do nothing.
				}
				else
				{
					m_marshallingEngine.MarshalSWORD(0);
					m_marshallingEngine.MarshalDALC(messageData);
				}
			}
			else
			{
				m_marshallingEngine.MarshalSWORD(0);
				m_marshallingEngine.MarshalUB4(0);			//No more toids
			}

			//Another 4B amount of space.
			m_marshallingEngine.MarshalUB4(0);		//Null-0.

			// Recomputed like InitFlag.
			aqiflg = 0;
			// Same rules as InitFlag, repeated so the flags written below reflect bStreamingMode
			// and the options as they stand now. The field is overwritten for any later
			// MarshalHeader or MarshalData call.
			if(aqxaqopt == AQTTC_ENQUEUE)
			{
				if(m_autoCommit)
					aqiflg = AQIAPI_AUTOCOMMIT;

				if(aqEnqueueOptions.m_deliveryMode == 
					Oracle.ManagedDataAccess.Client.OracleAQMessageDeliveryMode.Buffered)
				{
					aqiflg |= AQIFLG_BUFFERED;
				}

				if(bStreamingMode)
				{
					aqiflg |= AQIFLG_STREAM_ENABLE;			// Enable STREAMING
				}
				else
				{
					aqiflg |= AQIFLG_STREAM_DISABLE;		// Disable STREAMING
				}
			}
			else
			{
				if(m_autoCommit)
					aqiflg = AQIAPI_AUTOCOMMIT;

				if(aqDequeueOptions.m_deliveryMode == 
					Oracle.ManagedDataAccess.Client.OracleAQMessageDeliveryMode.Buffered)
				{
					aqiflg |= AQIFLG_BUFFERED;
				}
				else if(aqDequeueOptions.m_deliveryMode == 
					Oracle.ManagedDataAccess.Client.OracleAQMessageDeliveryMode.PersistentOrBuffered)
				{
					aqiflg |= AQIFLG_PERS_OR_BUFF;
				}
			}

			// Flags, then the transformation extensions, then a closing zero complete the
			// parameter list.
			m_marshallingEngine.MarshalUB4(aqiflg);

			if(nbExtensions > 0)
			{
				m_marshallingEngine.MarshalSWORD(nbExtensions);
				//Now marshal the KPDKV
				m_marshallingEngine.MarshalKPDKV(extensionTextValues, extensionBinaryValues, extensionKeywords);
			}
			else
				m_marshallingEngine.MarshalSWORD(0);

			// Marshal ZERO RPC SIGNATURE length.
			m_marshallingEngine.MarshalSWORD(0);
		}
	}
}
