/*
 * Builds one Advanced Queuing dequeue request over TTC, sends it, and reads the server's reply
 * into objects the caller supplies. ReadDequeuePayload stores the queue name, options, payload
 * type id and target message object, and converts the text options into database-charset bytes. It
 * then calls WriteMessage, which writes the function header, marshals the request and blocks in
 * ReadResponse until the reply is consumed. The request is a run of pointer/length placeholders
 * followed by the data in the same order, so both halves of Marshal must stay in step. When the
 * server returns an AQ message, ReadRPA fills the message properties, payload and message id,
 * which getPayload and getDequeuedMessageId then expose.
 */
using OracleInternal.ServiceObjects;
using Oracle.ManagedDataAccess.Client;
using System;
using OracleInternal.Network;

using OC = OracleInternal.Common;
using OCT = OracleInternal.Common.OracleTraceClassName;
using OCF = OracleInternal.Common.OracleTraceFuncName;


namespace OracleInternal.TTC
{
	// Marshals AQ dequeue requests
	internal class TTCAQDequeue : TTCFunction
	{
	    // Overloaded Constructor
		internal TTCAQDequeue(MarshallingEngine mEngine, bool bautoCommit) : 
			base(mEngine, TTCConst.AQDEQUEUE, 0)
		{
			// The same toh instance is handed to the message reader and is later used by ReadRPA
			// to get the payload's image length.
			toh = new TTCtoh(mEngine);
			aqm = new TTCAQMessage(mEngine, toh);
			// Fixed for the life of this object; when true, every request sets the auto-commit bit
			// (32) in the retrieval flags.
			m_autoCommit = bautoCommit;
		}

		//Methods

		//TTC Request. The following methods determine the order in which the 
		//request data is marshalled

		internal void ReadDequeuePayload(string       _queueName, 
		                                 OracleAQDequeueOptions _dequeueOptions, 
		                                 byte[]       _payloadToid,
		                                 int          _payloadVersion,    
		                                 bool         _isRawQueue,  
		                                 OracleAQMessage            _properties)
		{
			// set data members for this deque call
			queueName = _queueName;
			dequeueOptions = _dequeueOptions;
			payloadToid = _payloadToid;
			aqdver = _payloadVersion;
			isRawQueue = _isRawQueue;
			// True only when the payload toid matches the JSON toid; together with isRawQueue it
			// selects the length-prefixed payload read in ReadRPA.
			isJsonQueue = OracleAQMessage.CompareToid(payloadToid,
				OracleAQMessage.JSON_TOID);
			properties = _properties;

			// initialize all the character set data members
			//
			// when making a system call pass noconv as false so that the
			// characters are right shifted if the server character
			// set is multi-byte
			
			if (queueName != null && queueName.Length > 0)
			queueNameBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(
				queueName,
				0,
				queueName.Length,
				true);
			else queueNameBytes = null;
			
			// Empty or null options become null byte arrays, so Marshal sends a null pointer with
			// length 0 and writes no data for them.
			string tmpStr = dequeueOptions.m_consumerName;
			if (tmpStr != null && tmpStr.Length > 0)
			consumerNameBytes=m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(tmpStr,0,
				tmpStr.Length,
				true);
			else consumerNameBytes = null;
			
			tmpStr = dequeueOptions.m_correlation;
			if ( tmpStr != null && tmpStr.Length > 0 )
			correlationBytes=m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(tmpStr,0,
				tmpStr.Length,
				true);
			else correlationBytes = null;
			
			
			tmpStr = dequeueOptions.m_condition;
			if (tmpStr != null && tmpStr.Length > 0 )
			conditionBytes=m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(tmpStr,0,
				tmpStr.Length,
				true);
			else conditionBytes = null;


			tmpStr = dequeueOptions.m_transformation;
			if(tmpStr != null && tmpStr.Length > 0)
			{
				// The transformation is the only extension ever built: one text value, a null
				// binary value and its keyword.
				nbExtensions = 1;
				extensionTextValues = new byte[nbExtensions][];
				extensionBinaryValues = new byte[nbExtensions][];
				extensionKeywords = new int[nbExtensions];
				
				extensionTextValues[0] = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(
					tmpStr,0,
					tmpStr.Length,
					true);
				
				extensionBinaryValues[0] = null;
				extensionKeywords[0] = 196; // transformation keyword
			}	
			else
			{
				// The extension arrays are not cleared here, but with a count of 0 Marshal never
				// reads them.
				nbExtensions = 0;
			}

			// Resets the results of any earlier call, so a reply that carries no AQ message leaves
			// the payload and message id null and the flag false.
			hasAMessageBeenDequeued = false;
			dequeuedMessageId = null;
			payload = null;

			// Sending and reading are synchronous, so the result fields are set by the time this
			// method returns.
			WriteMessage();
		}

		internal void WriteMessage()
		{
			// The order is required: the header, then the parameter block, then the reply, all on
			// the same engine.
			WriteFunctionHeader();
			Marshal();
			ReadResponse();
		}

		private void Marshal()
		{
			// First half: each parameter gets a pointer flag and a length. Parameters marked
			// present have their bytes written after the placeholders, in the same order, and a
			// null pointer means no data follows.
			if (queueNameBytes == null || queueNameBytes.Length == 0)
			{
				m_marshallingEngine.MarshalNullPointer();
				m_marshallingEngine.MarshalUB4(0);
			}
			else
			{
				m_marshallingEngine.MarshalPointer();
				m_marshallingEngine.MarshalUB4(queueNameBytes.Length);
			}

			// These four pointers are always sent as present, with no length and no data after
			// them.
			m_marshallingEngine.MarshalPointer();   // queue name max
			m_marshallingEngine.MarshalPointer();   // proper option pointer
			m_marshallingEngine.MarshalPointer();   // consumer name max
			m_marshallingEngine.MarshalPointer();   // pointer to dequeue options
			
			if (consumerNameBytes == null || consumerNameBytes.Length == 0)
			{
				m_marshallingEngine.MarshalNullPointer();
				m_marshallingEngine.MarshalUB4(0);
			}
			else
			{
				m_marshallingEngine.MarshalPointer();	// consumer name pointer
				m_marshallingEngine.MarshalUB4(consumerNameBytes.Length);
			}

			m_marshallingEngine.MarshalSB4((int) dequeueOptions.m_dequeueMode);		
			m_marshallingEngine.MarshalSB4((int) dequeueOptions.m_navigationMode);	
			m_marshallingEngine.MarshalSB4((int) dequeueOptions.m_visibility);	
			m_marshallingEngine.MarshalSB4(dequeueOptions.m_wait);	
			
			byte[] tmpBytes = dequeueOptions.m_messageId;
			bool bMsgIdNotNull = false;
			if (tmpBytes == null || tmpBytes.Length == 0)
			{
				m_marshallingEngine.MarshalNullPointer();
				// An absent message id is followed by an SWORD zero, where the other absent fields
				// use a UB4 zero.
				m_marshallingEngine.MarshalSWORD(0);
			}
			else
			{
				bMsgIdNotNull = true;
				m_marshallingEngine.MarshalPointer();
				m_marshallingEngine.MarshalUB4(tmpBytes.Length);
			}
			
			if (correlationBytes == null || correlationBytes.Length == 0)
			{
				m_marshallingEngine.MarshalNullPointer();
				m_marshallingEngine.MarshalUB4(0);
			}
			else
			{
				m_marshallingEngine.MarshalPointer();	// correlation id
				m_marshallingEngine.MarshalUB4(correlationBytes.Length);
			}

			// Payload TOID
			m_marshallingEngine.MarshalPointer();
			// payloadToid has no null check here or in the data section, so the caller must pass a
			// non-null toid.
			m_marshallingEngine.MarshalUB4(payloadToid.Length);

			// payload format version
			m_marshallingEngine.MarshalUB2(aqdver);

			// payload user data
			m_marshallingEngine.MarshalPointer();
			
			// dequeue message id
			if (dequeueOptions.m_retrieveMessageId) 
			{
				// When the id is requested, a buffer of AQ_MESSAGEID_BYTES is announced. ReadRPA
				// reads exactly that many id bytes in every case.
				m_marshallingEngine.MarshalPointer();
				m_marshallingEngine.MarshalUB4(TTCConst.AQ_MESSAGEID_BYTES);
			}
			else 
			{
				m_marshallingEngine.MarshalNullPointer();
				m_marshallingEngine.MarshalUB4(0);
			}

			// AQ_MESSAGE RETRIEVAL FLAGS
			int flags = 0;
			// Example: auto-commit with buffered delivery gives 32|2 = 34. PersistentOrBuffered
			// without auto-commit gives 16. Any other delivery mode without auto-commit gives 0.
			if (m_autoCommit) 
			{
				flags = 32; // auto commit
			}
			if (dequeueOptions.m_deliveryMode == OracleAQMessageDeliveryMode.Buffered) 
			{
				flags |= 2; // buffered
			}
			else if (dequeueOptions.m_deliveryMode == 
			         OracleAQMessageDeliveryMode.PersistentOrBuffered) 
			{
				flags |= 16; // persistent or buffered
			}
			m_marshallingEngine.MarshalUB4(flags);

			if (conditionBytes == null || conditionBytes.Length == 0)
			{
				m_marshallingEngine.MarshalNullPointer();
				m_marshallingEngine.MarshalUB4(0);
			}
			else
			{
				m_marshallingEngine.MarshalPointer();   // address of condition
				m_marshallingEngine.MarshalUB4(conditionBytes.Length);
			}

			if (nbExtensions > 0) 
			{
				m_marshallingEngine.MarshalPointer();
				m_marshallingEngine.MarshalUB4(nbExtensions);
			}
			else 
			{
				m_marshallingEngine.MarshalNullPointer();
				m_marshallingEngine.MarshalUB4(0);
			}
			// Extra fields are sent only when the negotiated TTC version is at least 14 (a null
			// message-group pointer) or at least 16 (a UB4 of 65535); older versions get the
			// shorter layout.
			if (m_marshallingEngine.NegotiatedTTCVersion >= 14)
				// marshal pointer to mesg group for dequeue (aqidg)
				m_marshallingEngine.MarshalNullPointer();
			
			if (m_marshallingEngine.NegotiatedTTCVersion >= 16)
				m_marshallingEngine.MarshalUB4(65535);
			
			// now send the data #####################################################
			
			if (queueNameBytes != null && queueNameBytes.Length != 0)
				m_marshallingEngine.MarshalCHR(queueNameBytes);
			
			// Data is written only for parameters whose pointer was marked present above, which
			// keeps the two halves aligned.
			if (consumerNameBytes != null && consumerNameBytes.Length != 0) 
				m_marshallingEngine.MarshalCHR(consumerNameBytes);
			
			// bMsgIdNotNull carries the check from the first half, and tmpBytes still holds the
			// options' message id.
			if (bMsgIdNotNull)
				m_marshallingEngine.MarshalB1Array(tmpBytes);
			
			if (correlationBytes != null && correlationBytes.Length > 0)
				m_marshallingEngine.MarshalCHR(correlationBytes);
			
			m_marshallingEngine.MarshalB1Array(payloadToid);
			
			if (conditionBytes != null && conditionBytes.Length != 0)
				m_marshallingEngine.MarshalCHR(conditionBytes);
			
			// The extensions go out as a key/value list built from the three parallel arrays, each
			// nbExtensions long.
			if (nbExtensions > 0) 
				m_marshallingEngine.MarshalKPDKV(extensionTextValues,
				                                 extensionBinaryValues,
				                                 extensionKeywords);
		}

		/// <summary>
		/// Returns the payload from the last dequeue, or null when no message or no payload
		/// arrived.
		/// </summary>
		internal byte[] getPayload()
		{
			return payload;
		}

		internal byte[] getDequeuedMessageId()
		{
			return dequeuedMessageId;
		}

		/// <summary>
		/// Reads one AQ message reply in a fixed order: optional properties, a skipped total
		/// length, the type header through toh, the payload, then the message id. The order must
		/// match the server's reply.
		/// </summary>
		internal void ReadRPA()
		{
			hasAMessageBeenDequeued = true;

			// A positive count means property data follows. In that case properties must be
			// non-null because its fields are overwritten in place.
			int aqmmpxds = (int)m_marshallingEngine.UnmarshalUB4Async().Result;
			if (aqmmpxds > 0 ) 
			{
				aqm.initToDefaultValues();
				aqm.receive();
				properties.m_priority = aqm.aqmpri;
				properties.m_delay = aqm.aqmdel;
				// following line is OK even if expiration = 0
				properties.m_expiration = aqm.aqmexp;
				properties.m_shardNum = aqm.aqmshardNum;

				// Each optional text field is converted from the database charset. When the server
				// sends none, the value already in properties is left unchanged.
				if (aqm.aqmcorBytes != null) 
				{
					string corrStr = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(
						aqm.aqmcorBytes,
						0,
						aqm.aqmcorBytes.Length,
						null,
						true);
					properties.m_correlation  = corrStr;
				}
				properties.m_deqAttempts = aqm.aqmatt;

				if (aqm.aqmeqnBytes != null) 
				{
					string exQueue = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(
						aqm.aqmeqnBytes,
						0,
						aqm.aqmeqnBytes.Length,
						null,
						true);
					properties.m_exceptionQueue = exQueue;
				}
				properties.m_state = (OracleAQMessageState)aqm.aqmsta;
				properties.m_enqueueTime = (DateTime)aqm.aqmeqt;

				string senderAgentName = null, senderAgentAddress = null;
				if (aqm.senderAgentName != null) 
				{
					senderAgentName = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(
						aqm.senderAgentName,
						0,
						aqm.senderAgentName.Length,
						null,
						true);
				}
				if (aqm.senderAgentAddress != null) 
				{
					senderAgentAddress = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(
						aqm.senderAgentAddress,
						0,
						aqm.senderAgentAddress.Length,
						null,
						true);
				}

				OracleAQAgent agent = null;
				// The agent gets the address when one is present, even if the name is null. It
				// falls back to the name alone otherwise and stays null if neither arrived.
				if (senderAgentAddress != null) 
				{
					agent = new OracleAQAgent(senderAgentName, senderAgentAddress);
				}
				else if (senderAgentName != null) 
				{
					agent = new OracleAQAgent(senderAgentName);
				}
				properties.m_senderId = agent;
				properties.m_PreviousQueueMessageId = aqm.originalMsgId;
				properties.m_deliveryMode = (OracleAQMessageDeliveryMode) aqm.aqmflg;

				if (aqm.aqmetiBytes != null) 
				{
					string aqmetiStr = m_marshallingEngine.m_dbCharSetConv.ConvertBytesToString(
						aqm.aqmetiBytes,
						0,
						aqm.aqmetiBytes.Length,
						null,
						true);
					properties.m_transactionGroup = aqmetiStr;
				}
			}
			
			// The size used below comes from toh.imageLength instead.
			_ = m_marshallingEngine.UnmarshalUB4Async().Result; //skip total payload length
			
			toh.Unmarshal(m_marshallingEngine);
			
			// marshal the payload if user requests for the data
			int payloadLen = toh.imageLength;
			if (payloadLen > 0)
			{
				int localMaxPayloadLen = payloadLen;
				// For raw and JSON payloads longer than 4 bytes, the buffer is 4 bytes smaller and
				// is capped by m_maxBufferLength. Example: imageLength 104 with a maximum of 50
				// gives min(100, 50) = 50 bytes, read with the overload taking 4. Other payload
				// types get the full imageLength with no cap.
				if (isRawQueue || isJsonQueue)
				{
					if (payloadLen > 4)
						localMaxPayloadLen -= 4;
					localMaxPayloadLen = Math.Min(localMaxPayloadLen, dequeueOptions.m_maxBufferLength);
					byte[] tmpPayload1 = new byte[localMaxPayloadLen];
					int[] payloadlen = new int[1];
					if(payloadLen > 4)
						m_marshallingEngine.UnmarshalCLRAsync(tmpPayload1,0,payloadlen,tmpPayload1.Length, 4, false).AsTask().Wait();
					else
						m_marshallingEngine.UnmarshalCLRAsync(tmpPayload1,0,payloadlen,tmpPayload1.Length, false).AsTask().Wait();
					payload = tmpPayload1;
				}
				else
				{
					byte[] tmpPayload1 = new byte[localMaxPayloadLen];
					int[] payloadlen = new int[1];
					m_marshallingEngine.UnmarshalCLRAsync(tmpPayload1,0,payloadlen,tmpPayload1.Length, false).AsTask().Wait();
					payload = tmpPayload1;
				}
			}

			// Read even when retrieveMessageId was false, using the fixed id size.
			byte[] tempCorrId = new byte[TTCConst.AQ_MESSAGEID_BYTES];
			m_marshallingEngine.UnmarshalBufferAsync(tempCorrId,0,TTCConst.AQ_MESSAGEID_BYTES, false).AsTask().Wait();
		    dequeuedMessageId = tempCorrId;
		}

		/// <summary>
		/// Reads server messages in a loop until an error or status message sets done. Each AQ
		/// message in between is handled by ReadRPA.
		/// </summary>
		internal void ReadResponse()
		{
			if (OC.ProviderConfig.m_bTraceLevelPrivate)
				OC.Trace.Write(OC.OracleTraceLevel.Private,
				                (OC.OracleTraceTag.TTC | OC.OracleTraceTag.Entry),
				                OCT.TTCAQDequeue,
				                OCF.ReadResponse,
				                m_marshallingEngine?.m_oracleCommunication?.TraceObj );

			bool done = false;
			byte msgType = 0;

			try
			{
				// Clears the shared error object so an error from an earlier call is not reported
				// for this one.
				m_marshallingEngine.TTCErrorObject.Initialize();
				while (!done)
				{
					try
					{
						msgType = m_marshallingEngine.UnmarshalSB1Async().Result;
						switch (msgType)
						{
							case TTCConst.TNS_MSG_TYPE_PIGGYBACK:
								// Piggybacked server functions are handled in place, and the loop
								// keeps reading.
								ProcessServerSidePiggybackFunction(options:0);
								break;

							case TTCConst.AQMESSAGE:
								ReadRPA();
								break;

							case TTCConst.TNS_MSG_TYPE_ERROR:
								done = true;
								m_marshallingEngine.TTCErrorObject.ReadErrorMessageAsync().AsTask().Wait();
								// Error 1403 is cleared, so the call returns normally and
								// hasAMessageBeenDequeued shows whether anything arrived. Any
								// other code is passed to CheckForAnyErrorFromDB.
								if (m_marshallingEngine.TTCErrorObject.ErrorCode == 1403)
								{
									// reset the error message
									m_marshallingEngine.TTCErrorObject.Initialize();
								}
								else
								{
									OracleConnectionImpl.CheckForAnyErrorFromDB(m_marshallingEngine.TTCErrorObject,
										m_marshallingEngine?.m_oracleCommunication?.TraceObj);
								}
								break;

							case TTCConst.TNS_MSG_TYPE_STATUS:
								ProcessTTISTAMessage();
								// With FSAP capability, the status message is followed by a UB2
								// sequence number that must be consumed to keep the stream
								// aligned.
								if (m_marshallingEngine.HasFSAPCapability)
								{
									m_marshallingEngine.m_endToEndECIDSequenceNumber = m_marshallingEngine.UnmarshalUB2Async(false).Result;
								}
								done = true;
								break;
						   
							default:
								// An unknown message type ends up in the general catch below.
								// Since done is still false there, a break and reset are sent and
								// the loop keeps reading.
								throw new Exception("TTC error");
						}
					}
					catch (NetworkException ex)
					{
						// Error 3111 is handled by processing the reset and then checking the
						// error object. Any other network error goes to the outer catch.
						if (ex.ErrorCode == 3111)
						{
							m_marshallingEngine.ProcessResetAsync().AsTask().Wait();
							OracleConnectionImpl.CheckForAnyErrorFromDB(m_marshallingEngine.TTCErrorObject,
								m_marshallingEngine?.m_oracleCommunication?.TraceObj);
						}
						else throw;
					}
					catch (Exception)
					{
						// Reader state is cleared first. Before done, a break and reset are sent
						// in sync and the loop continues to drain the reply. Once done is set, for
						// example by an exception while handling an error message, the exception
						// is rethrown.
						if (m_marshallingEngine.m_oraBufRdr != null) m_marshallingEngine.m_oraBufRdr.ClearState();
						// An exception has occcurred (probably
						// during unmarshalling). Send Break and
						// Reset. Break and Reset has to done in
						// sync. Process all the Inbands
						if (!done)
						{
							m_marshallingEngine.m_oracleCommunication.Break();
							m_marshallingEngine.m_oracleCommunication.Reset();
						}
						else
							throw;
					}
				}
				
			}
			catch (System.Exception ex)
			{
				// The exception is recorded through HandleError, then the original is rethrown so
				// the caller sees it unchanged.
				OracleException.HandleError(
				                             OC.OracleTraceLevel.Private,
				                             OC.OracleTraceTag.NETWARE_ERROR,
				                             OCT.TTCAQDequeue,
				                             OCF.ReadResponse,
				                             m_marshallingEngine?.m_oracleCommunication?.TraceObj, ex);
				throw;
			}
			finally
			{
				if (OC.ProviderConfig.m_bTraceLevelPrivate)
					OC.Trace.Write(OC.OracleTraceLevel.Private,
					                (OC.OracleTraceTag.TTC | OC.OracleTraceTag.Exit),
					                OCT.TTCAQDequeue,
					                OCF.ReadResponse,
					                m_marshallingEngine?.m_oracleCommunication?.TraceObj);
			}
		}
		
		//Data
		private TTCAQMessage aqm;
		private TTCtoh       toh;
		private bool m_autoCommit;
		private const int AQDVER_DEFAULT = 1;
		/// <summary>
		/// Stays at 1 until ReadDequeuePayload overwrites it with the caller's payload version.
		/// </summary>
		private int aqdver = AQDVER_DEFAULT;
		private string       queueName;
		private OracleAQDequeueOptions 
		             dequeueOptions;
		private byte[]       payloadToid;
		
		// the following byte arrays are the strings converted to bytes in the 
		//database character set.
		
		private byte[]       queueNameBytes;
		private byte[]       consumerNameBytes;
		private byte[]       correlationBytes;
		private byte[]       conditionBytes;
		
		//Other data parameters necessary for marhalling parameters to queue
		// properties in the TTC request
		
		private int          nbExtensions;
		private byte[][]     extensionTextValues;

		private byte[][]     extensionBinaryValues;

		private int[]        extensionKeywords;
		
		// dequeue data 
		private byte[]   payload;

		/// <summary>
		/// Set to true as soon as ReadRPA starts for the current call, and reset to false at the
		/// start of each call.
		/// </summary>
		internal bool          hasAMessageBeenDequeued;

		// the message id of the'dequeued message
		private byte[]   dequeuedMessageId;

		private bool          isRawQueue;
		private bool isJsonQueue;
		/// <summary>
		/// The caller's message object, filled in place by ReadRPA with the received properties.
		/// </summary>
		OracleAQMessage properties;
		
		
	}
}
