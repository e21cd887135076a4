/*
 * Reads the server's reply to an AQ array enqueue or dequeue into the caller's OracleAQMessage and
 * into the payload and outMsgId fields. The constructor stores the engine, operation, options and
 * queue kind, and builds a TTCAQMessage over its own TTCtoh. Unmarshal reads in a fixed order: an
 * optional attribute block, an image length (replaced by the type header's length on dequeue), the
 * payload, the message id and two trailing UB2 values. Each async engine call is waited on through
 * Result or Wait. getMsgId and getPayload return whatever Unmarshal stored, or null if that part
 * was absent.
 */
using System;

namespace OracleInternal.TTC
{
	/// <summary>
	/// TTCAQArrayOutParams class.
	/// Handles Unmarshalling of Aq data from server in a aq array call.
	/// </summary>
	class TTCAQArrayOutParams
	{
		// MarshallingEngine object used to MarshallData/UnMarshallData 
		private MarshallingEngine m_marshallingEngine;

		TTCAQMessage aqm;
		TTCtoh toh;
		internal byte[] payload;
		/// <summary>
		/// Updated in place by Unmarshal whenever the reply carries an attribute block, so it must
		/// be non-null then.
		/// </summary>
		internal Oracle.ManagedDataAccess.Client.OracleAQMessage aqMessageProperties;
		internal byte[] outMsgId;
		/// <summary>
		/// Unmarshal compares this to 2 to decide whether a type header follows the lengths.
		/// </summary>
		internal int aqxaqopt;
		internal bool isAQMsg;

		internal Oracle.ManagedDataAccess.Client.OracleAQEnqueueOptions aqEnqueueOptions;
		internal Oracle.ManagedDataAccess.Client.OracleAQDequeueOptions aqDequeueOptions;
		internal bool isRawQueue;
		internal bool isJSONQueue;

		/// <summary>
		/// Constructor.
		/// <param name="mEngine">Marshalling engine.</param>
		/// <param name="_aqxaqopt">Enqueue or dequeue operation</param>
		/// </summary>
		internal TTCAQArrayOutParams(MarshallingEngine mEngine,
			int _aqxaqopt,
			Oracle.ManagedDataAccess.Client.OracleAQEnqueueOptions _aqEnqueueOptions,
			Oracle.ManagedDataAccess.Client.OracleAQMessage _aqMessageProperties,
			Oracle.ManagedDataAccess.Client.OracleAQDequeueOptions _aqDequeueOptions,
			bool _isRawQueue,
			bool _isJSONQueue)
		{
			InitCommon(mEngine, _aqxaqopt, _aqMessageProperties, _isRawQueue, _isJSONQueue);
			aqEnqueueOptions = _aqEnqueueOptions;
			aqDequeueOptions = _aqDequeueOptions;
		}
		
		/// <summary>Initialization common to enqueue/dequeue</summary>
		private void InitCommon(
			MarshallingEngine mEngine,
			int _aqxaqopt,
			Oracle.ManagedDataAccess.Client.OracleAQMessage _aqMessageProperties,
			bool _isRawQueue,
			bool _isJSONQueue)
		{
			m_marshallingEngine = mEngine;
			aqxaqopt = _aqxaqopt;
			aqMessageProperties = _aqMessageProperties;

			toh = new TTCtoh(mEngine);
			aqm = new TTCAQMessage(mEngine, toh);

			isRawQueue = _isRawQueue;
			isJSONQueue = _isJSONQueue;
		}

		/// <summary>Unmarshals the results of the aq array call</summary>
		internal void Unmarshal()
		{
			// A non-zero context size means an attribute block follows. A minor-version byte comes
			// first and is read and discarded.
			int aqmctxsz = m_marshallingEngine.UnmarshalUB2Async(false, false).Result;
			if(aqmctxsz>0)
			{
				// Minor version.
				_ = m_marshallingEngine.UnmarshalUB1Async(false, false).Result;
				aqm.initToDefaultValues();
				aqm.receive();
				aqMessageProperties.m_priority = aqm.aqmpri;
				aqMessageProperties.m_delay = aqm.aqmdel;
				aqMessageProperties.m_expiration = aqm.aqmexp;
				if(aqm.aqmcorBytes != null)
				{
					string correLationString = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(aqm.aqmcorBytes, 
						0, aqm.aqmcorBytes.Length, null, true);
					aqMessageProperties.m_correlation = correLationString;
				}
				aqMessageProperties.m_deqAttempts = aqm.aqmatt;
				if(aqm.aqmeqnBytes != null)
				{
					string exceptionQueueString = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(aqm.aqmeqnBytes, 
						0, aqm.aqmeqnBytes.Length, null, true);
					aqMessageProperties.m_exceptionQueue = exceptionQueueString;
				}
				// State and delivery mode are cast straight from aqm's numeric fields. aqmeqt is
				// read through Value, so receive must have filled it.
				aqMessageProperties.m_state = (Oracle.ManagedDataAccess.Client.OracleAQMessageState)(aqm.aqmsta);
				aqMessageProperties.m_enqueueTime = aqm.aqmeqt.Value;
				string senderAgentName = null;
				string senderAgentAddress = null;
				if(aqm.senderAgentName != null)
				{
					senderAgentName = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(aqm.senderAgentName, 0, 
						aqm.senderAgentName.Length, null, true);
				}
				if(aqm.senderAgentAddress != null)
				{
					senderAgentAddress = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(aqm.senderAgentAddress, 0, 
						aqm.senderAgentAddress.Length, null, true);
				}

				// A sender is created only when an address came back. A name without an address
				// leaves m_senderId null.
				Oracle.ManagedDataAccess.Client.OracleAQAgent attrSndr = null;
				if(senderAgentAddress != null)
					attrSndr = new Oracle.ManagedDataAccess.Client.OracleAQAgent(senderAgentName, senderAgentAddress);

				aqMessageProperties.m_senderId = attrSndr;

				aqMessageProperties.m_PreviousQueueMessageId = aqm.originalMsgId;
				aqMessageProperties.m_deliveryMode = (Oracle.ManagedDataAccess.Client.OracleAQMessageDeliveryMode)aqm.aqmflg;
				if(aqm.aqmetiBytes != null)
				{
					string grpDataString = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(aqm.aqmetiBytes, 0, 
						aqm.aqmetiBytes.Length, null, true);
					aqMessageProperties.m_transactionGroup = grpDataString;
				}
			}

			_ = m_marshallingEngine.UnmarshalUB2Async(false, false).Result;
			// The first UB2 is discarded and the second is the image length. For a dequeue (2),
			// toh is read next and its imageLength replaces that value.
			int objImageLength = m_marshallingEngine.UnmarshalUB2Async(false, false).Result;
			if(aqxaqopt == 2)
			{
				toh.Unmarshal(m_marshallingEngine);
				objImageLength = toh.imageLength;
			}

			//Payload
			if(objImageLength > 0)
			{
				int actualLength = objImageLength;
				// For raw and JSON queues, an image longer than 4 bytes has 4 skipped bytes at its
				// front. The length is then capped at m_maxBufferLength, which requires
				// aqDequeueOptions. For example, 104 with a cap of 50 gives 100 and then 50 bytes
				// read. An image of 3 bytes is read whole.
				if(isRawQueue || isJSONQueue)
				{
					if (objImageLength > 4)
					{
						actualLength -= 4;
					}
					actualLength = System.Math.Min(actualLength, aqDequeueOptions.m_maxBufferLength);
					byte[] tmpBytes = new byte[actualLength];
					int[] retLength = new int[1];
					if (objImageLength > 4)
					{
						m_marshallingEngine.UnmarshalCLRAsync(tmpBytes, 0, retLength, 
							tmpBytes.Length, 4/*skip TOC length*/, false).AsTask().Wait();
					}
					else
					{
						m_marshallingEngine.UnmarshalCLRAsync(tmpBytes, 0, retLength, tmpBytes.Length, false).AsTask().Wait();
					}
					payload = tmpBytes;
				}
				else
				{
					// Other queue types read the full image length with no skip or cap.
					byte[] tmpBytes = new byte[actualLength];
					int[] retLength = new int[1];
					m_marshallingEngine.UnmarshalCLRAsync(tmpBytes, 0, retLength, tmpBytes.Length, false).AsTask().Wait();
					payload = tmpBytes;
				}
			}

			// A non-positive length reads no bytes and leaves outMsgId unchanged.
			int msgidLength = m_marshallingEngine.UnmarshalSWORDAsync(false).Result;
			if(msgidLength > 0)
			{
				byte[] tmpBytes = new byte[msgidLength];
				int[] retLength = new int[1];
				m_marshallingEngine.UnmarshalCLRAsync(tmpBytes, 0, retLength, false).AsTask().Wait();
				outMsgId = tmpBytes;
			}

			// Two trailing UB2 values are read and discarded so the stream is positioned past this
			// reply.
			_ = m_marshallingEngine.UnmarshalUB2Async(false, false).Result;
			_ = m_marshallingEngine.UnmarshalUB2Async(false, false).Result;
		}
		
		internal byte[] getMsgId()
		{
			return outMsgId;
		}

		internal byte[] getPayload()
		{
			return payload;
		}
	}
}
