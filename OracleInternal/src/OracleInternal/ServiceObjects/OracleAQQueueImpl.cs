using System;
using OracleInternal.Network;
using OracleInternal.ConnectionPool;
using System.Collections.Generic;
using OracleInternal.UDT.Common;
using OracleInternal.UDT.Types;
using OracleInternal.UDT.Accessors;
using OracleInternal.Common;
using OracleInternal.TTC;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.TTC.Accessors;
using Oracle.ManagedDataAccess.ServiceObjects;
#if NETFRAMEWORK
using System.Transactions;
#endif

#region OracleAQQueueImpl

namespace OracleInternal.ServiceObjects
{
  class OracleAQQueueImpl
  {
    OracleAQQueue          m_aq;
    OracleConnection       m_conn;
    OracleConnectionImpl   m_connImpl;
    OracleInternal.TTC.TTCAQEnqueue   m_ttcAqEnqueue;
    OracleInternal.TTC.TTCAQDequeue   m_ttcAqDequeue;
    OracleInternal.TTC.TTCAQArray     m_ttcAqArray;

    internal OracleAQQueueImpl(OracleAQQueue aq)
    {
      this.m_aq = aq;
    }

    internal void init()
    {
      if (m_connImpl == null)
      {
        this.m_conn = this.m_aq.Connection;
        this.m_connImpl = this.m_aq.Connection.m_oracleConnectionImpl;
        if (m_connImpl != null)
        { 
          this.m_ttcAqEnqueue = new OracleInternal.TTC.TTCAQEnqueue(m_connImpl.m_marshallingEngine, m_connImpl.m_autoCommit);
          this.m_ttcAqDequeue = new OracleInternal.TTC.TTCAQDequeue(m_connImpl.m_marshallingEngine, m_connImpl.m_autoCommit);
          this.m_ttcAqArray   = new OracleInternal.TTC.TTCAQArray(m_connImpl.m_marshallingEngine, m_connImpl.m_autoCommit);
          m_connImpl.m_TTCAQNotificationDeq = new TTCAQNotificationDeq(m_connImpl.m_marshallingEngine);
        }
      }
    }

    internal void Enqueue(  string queueName, OracleAQEnqueueOptions enqueueOptions, 
                            OracleAQMessage messageProperties, byte[] payloadTOID, bool isRawPayload)
    {
      init();
      if (messageProperties.m_payloadType == (int)Oracle.ManagedDataAccess.Client.OracleAQMessageType.Xml)
      {
        if ((messageProperties.m_payLoadXMLType != null)
            && (!messageProperties.m_payLoadXMLType.IsNull))
        {
          messageProperties.m_payloadInBytes = TTCXmlTypePickler.Pickle(m_connImpl.m_marshallingEngine.m_dbCharSetConv,
              messageProperties.m_payLoadXMLType.m_xmlTypeImpl);
        }
      } 
      else if (messageProperties.m_payloadType == (int)Oracle.ManagedDataAccess.Client.OracleAQMessageType.Json)
      {
        if (!String.IsNullOrEmpty(messageProperties.m_payloadJson))
        {
          messageProperties.m_payloadInBytes = OracleJsonImpl.Encode(messageProperties.m_payloadJson);
        }
      } 
      else if (messageProperties.m_payloadType == (int)Oracle.ManagedDataAccess.Client.OracleAQMessageType.Udt)
      {
        if (!m_paramImpl.IsUDTDataNullValue(messageProperties.m_payloadUdt, messageProperties.m_payloadUdt == null))
        {
          GetUDTBytesFromCustomObject(m_conn, messageProperties.m_udtTypeName, messageProperties.m_payloadUdt, out payloadTOID);
          messageProperties.m_payloadInBytes = m_udtValInBytes;
        }
        else
        {
          payloadTOID = GetUDTType(m_conn, messageProperties.m_udtTypeName).TOID;
        }
      } 

      try
      {
        m_connImpl.AcquireConnectionLocks(false);

        m_ttcAqEnqueue.WriteEnqueuePayload( queueName, enqueueOptions, messageProperties, messageProperties.m_payloadInBytes, 
                                            payloadTOID, messageProperties.getPayloadVersion(), isRawPayload);
        if (enqueueOptions.getRetrieveMessageId())
          messageProperties.m_messageId = m_ttcAqEnqueue.getMessageId();
      }
      finally
      {
        m_connImpl.ReleaseConnectionLocks(false, false);
      }
    }

    internal bool Dequeue(  string queueName, OracleAQDequeueOptions dequeueOptions, 
                            OracleAQMessage messageProperties,
                            byte[] payloadTOID, bool isRawQueue, OracleAQMessageType messageType)
    {
      init();
      if (messageProperties.m_payloadType == (int)Oracle.ManagedDataAccess.Client.OracleAQMessageType.Udt)
        payloadTOID = GetUDTType(m_conn, messageProperties.m_udtTypeName).TOID;

      try
      {
        m_connImpl.AcquireConnectionLocks(false);

        m_ttcAqDequeue.ReadDequeuePayload(queueName, dequeueOptions, payloadTOID,
                                          messageProperties.getPayloadVersion(), isRawQueue, messageProperties);
      }
      finally
      {
        m_connImpl.ReleaseConnectionLocks(false, false);
      }

      if (messageProperties.m_payloadType == (int)OracleAQMessageType.Raw)
      {
        byte[] tmpArray = m_ttcAqDequeue.getPayload();
        if ((tmpArray == null) || (tmpArray.Length == 0))
        {
          if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
          {
            //setting a SQL NULL value
            messageProperties.Payload = OracleBinary.Null;
          }
          else
          {
            messageProperties.Payload = null;
          }
        }
        else
        {
          if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
          {
            //setting the provider specific (i.e. OracleBinary) data type
            OracleBinary tmp = new OracleBinary(tmpArray, false);
            messageProperties.Payload = tmp;
          }
          else
          {
            messageProperties.Payload = tmpArray;
          }
        }
      }

      else if (messageProperties.m_payloadType == (int)Oracle.ManagedDataAccess.Client.OracleAQMessageType.Xml)
      {
        byte[] tmpArray = m_ttcAqDequeue.getPayload();
        if ((tmpArray == null) || (tmpArray.Length == 0))
        {
          if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
          {
            //setting a SQL NULL value
            messageProperties.Payload = OracleXmlType.Null;
          }
          else
          {
            messageProperties.Payload = null;
          }
        }
        else
        {
          OraXmlTypeHeader xmlHeaderobj = new OraXmlTypeHeader();
          OraXmlTypeData xmlData = null;

          // convert the bytes to OraXmlTypeData
          List<ArraySegment<byte>> bytesList = new List<ArraySegment<byte>>();
          bytesList.Add(new ArraySegment<byte>(tmpArray));
          int length = tmpArray.Length;
          UDTPickleContextReader pickleContextReader = UDTPickleContextReader.CreateUDTPickleReader(bytesList, length);
          
          TTCXmlTypeAccessor.UnpickleXmlType(m_connImpl, pickleContextReader, xmlHeaderobj, out xmlData);

          OracleXmlTypeImpl xmlImpl = new OracleXmlTypeImpl(m_connImpl, xmlHeaderobj, xmlData);
          xmlImpl.Initialize(m_conn);

          OracleXmlType xmlVal = new OracleXmlType(m_conn, xmlImpl);

          // Provider specific type - OracleXmlType is to be returned
          if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
          {
            messageProperties.Payload = xmlVal;
          }
          // .NET type - an XmlReader is to be returned
          else
          {
            messageProperties.Payload = xmlVal.GetXmlReader();
          }
        }
      }
      else if (messageProperties.m_payloadType == (int)OracleAQMessageType.Json)
      {
        byte[] tmpArray = m_ttcAqDequeue.getPayload();
        if (tmpArray != null)
        {
          messageProperties.Payload = OracleJsonImpl.Decode(tmpArray);
        }
        else
        {
          messageProperties.Payload = null;
        }
        // Provider specific type - OracleString is to be returned
        if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
        {
          if (messageProperties.Payload == null)
          {
            messageProperties.Payload = OracleString.Null;
          }
          else
          {
            messageProperties.Payload = new OracleString((string)messageProperties.Payload, false);
          }
        }
      }
      else if (messageProperties.m_payloadType == (int)Oracle.ManagedDataAccess.Client.OracleAQMessageType.Udt)
      {
        messageProperties.Payload = GetCustomObjectFromUDTBytes(m_conn, messageProperties.m_udtTypeName, m_ttcAqDequeue.getPayload());

        //we check to see if the value is null
        if (messageProperties.Payload == null)
        {
          UDTNamedType udtType = GetUDTType(m_conn, messageProperties.m_udtTypeName);
          try
          {
            //Set the UDT to null
            messageProperties.Payload = udtType.GetNullCustomValue(m_conn);
          }
          catch (Exception e)
          {
            //if the exception is ORA-50072, that means
            //that the SetValue is not supported for the udt
            //so we set the UDT to null value here.
            if (e.Message.Contains("ORA-50072", StringComparison.CurrentCultureIgnoreCase))
            {
              messageProperties.Payload = null;
            }
            else 
            {
              throw;
            }
          }
        }
      }
      else
      {
        messageProperties.Payload = m_ttcAqDequeue.getPayload();
      }
      messageProperties.m_messageId = m_ttcAqDequeue.getDequeuedMessageId();

      return m_ttcAqDequeue.hasAMessageBeenDequeued;
    }

    internal int EnqueueArray(  string queueName, OracleAQEnqueueOptions enqueueOptions,
                                OracleAQMessage[] messageProperties, OracleAQMessageType messageType,
                                byte[] payloadTOID, bool isRawPayload)
    {
      init();
      int numOfMessages = messageProperties.Length;

      {
        for (int i = 0; i < numOfMessages; i++)
        {
          if (messageProperties[i].m_payloadType == (int)Oracle.ManagedDataAccess.Client.OracleAQMessageType.Xml)
          {
            if ((messageProperties[i].m_payLoadXMLType != null)
                && (!messageProperties[i].m_payLoadXMLType.IsNull))
            {
              messageProperties[i].m_payloadInBytes = TTCXmlTypePickler.Pickle(m_connImpl.m_marshallingEngine.m_dbCharSetConv,
                  messageProperties[i].m_payLoadXMLType.m_xmlTypeImpl);
            }
          }
          else if (messageProperties[i].m_payloadType == (int)Oracle.ManagedDataAccess.Client.OracleAQMessageType.Json)
          {
            if (!String.IsNullOrEmpty(messageProperties[i].m_payloadJson))
            {
              messageProperties[i].m_payloadInBytes = OracleJsonImpl.Encode(messageProperties[i].m_payloadJson);
            }
          }
          else if (messageProperties[i].m_payloadType == (int)Oracle.ManagedDataAccess.Client.OracleAQMessageType.Udt)
          {
            // Check if the message that has been set is nullvalue or not;
            if (!m_paramImpl.IsUDTDataNullValue(messageProperties[i].m_payloadUdt, messageProperties[i].m_payloadUdt == null))
            {
              // Convert NET value to Udt byte[] and also then TOID.
              GetUDTBytesFromCustomObject(m_conn, messageProperties[i].m_udtTypeName, messageProperties[i].m_payloadUdt, out payloadTOID);
              messageProperties[i].m_payloadInBytes = m_udtValInBytes;
            }
            else
            {
              payloadTOID = GetUDTType(m_conn, messageProperties[i].m_udtTypeName).TOID;
            }
          }
        }

      }

      try
      {
        m_connImpl.AcquireConnectionLocks(false);

        m_ttcAqArray.WriteEnqueueArrayPayload(  queueName, enqueueOptions, 
                                                messageProperties, payloadTOID,
                                                messageProperties[0].getPayloadVersion(), isRawPayload);
      }
      finally
      {
        m_connImpl.ReleaseConnectionLocks(false, false);
      }
      
      return numOfMessages;
    }

    internal OracleAQMessage[] DequeueArray(  string queueName, OracleAQDequeueOptions dequeueOptions,
                                              int size, byte[] payloadTOID, bool isRawQueue,
                                              OracleAQMessageType messageType, string udtTypeName)
    {
      init();
      OracleAQMessage[] arrayMessageProperties = null;
      int state=1;

      try
      {
        if (messageType == OracleAQMessageType.Udt)
          payloadTOID = GetUDTType(m_conn, udtTypeName).TOID;

        // create an array of this given size
        OracleAQMessage[] msgPropertiesArr = new OracleAQMessage[size];
        for (int tmp = 0; tmp < size; tmp ++)
        {
          msgPropertiesArr[tmp] = new OracleAQMessage();
          msgPropertiesArr[tmp].m_udtTypeName = udtTypeName;
          msgPropertiesArr[tmp].m_payloadType = (int)messageType;
        }

        try
        {
          m_connImpl.AcquireConnectionLocks(false);

          arrayMessageProperties = m_ttcAqArray.ReadDequeueArrayPayload(queueName, dequeueOptions,
                                                            payloadTOID, state, size,
                                                            msgPropertiesArr, isRawQueue);
        }
        finally
        {
          m_connImpl.ReleaseConnectionLocks(false, false);
        }

        for (int i = 0; i < arrayMessageProperties.Length; i++)
        {
          byte[] tmpArray = arrayMessageProperties[i].m_payloadInBytes;
          if (arrayMessageProperties[i].m_payloadType == (int)OracleAQMessageType.Raw)
          {
            if ( (tmpArray == null) || (tmpArray.Length == 0) )
            {
              //the payload is Null valued
              if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
              {
                //setting a SQL NULL value
                arrayMessageProperties[i].Payload = OracleBinary.Null;
              }
              else
              {
                arrayMessageProperties[i].Payload = null;
              }
            }
            else
            {
              if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
              {
                //setting the provider specific (i.e. OracleBinary) data type
                OracleBinary tmpRaw = new OracleBinary(tmpArray, false);
                arrayMessageProperties[i].Payload = tmpRaw;
              }
              else
              {
                arrayMessageProperties[i].Payload = tmpArray;
              }
            }
          }

          else if (arrayMessageProperties[i].m_payloadType == (int)OracleAQMessageType.Xml)
          {
            if ((tmpArray == null) || (tmpArray.Length == 0))
            {
              //the payload is Null valued
              if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
              {
                //setting a SQL NULL value
                arrayMessageProperties[i].Payload = OracleXmlType.Null;
              }
              else
              {
                arrayMessageProperties[i].Payload = null;
              }
            }
            else
            {
              {
                OraXmlTypeHeader xmlHeaderobj = new OraXmlTypeHeader();
                OraXmlTypeData xmlData = null;

                // convert the bytes to OraXmlTypeData
                List<ArraySegment<byte>> bytesList = new System.Collections.Generic.List<ArraySegment<byte>>();
                bytesList.Add(new ArraySegment<byte>(tmpArray));
                int length = tmpArray.Length;
                UDTPickleContextReader pickleContextReader = UDTPickleContextReader.CreateUDTPickleReader(bytesList, length);

                TTCXmlTypeAccessor.UnpickleXmlType(m_connImpl, pickleContextReader, xmlHeaderobj, out xmlData);

                OracleXmlTypeImpl xmlImpl = new OracleXmlTypeImpl(m_connImpl, xmlHeaderobj, xmlData);
                xmlImpl.Initialize(m_conn);
                
                // Provider specific type - OracleXmlType is to be returned
                if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
                {
                  OracleXmlType xmlVal = new OracleXmlType(m_conn, xmlImpl);
                  arrayMessageProperties[i].Payload = xmlVal;
                }
                // .NET type - a string containing the xml content is returned
                else
                {
                  arrayMessageProperties[i].Payload = xmlImpl.GetString();
                }
              }
            }
          }
          else if (arrayMessageProperties[i].m_payloadType == (int)OracleAQMessageType.Json)
          {
            if (tmpArray != null)
            {
              arrayMessageProperties[i].Payload = OracleJsonImpl.Decode(tmpArray);
            }
            else
            {
              arrayMessageProperties[i].Payload = null;
            }

            // Provider specific type - OracleString is to be returned
            if ((dequeueOptions != null) && (dequeueOptions.m_providerSpecificType))
            {
              if (arrayMessageProperties[i].Payload == null)
              {
                arrayMessageProperties[i].Payload = OracleString.Null;
              }
              else
              {
                arrayMessageProperties[i].Payload = new OracleString((string)arrayMessageProperties[i].Payload, false);
              }
            }

          }
          else if (arrayMessageProperties[i].m_payloadType == (int)OracleAQMessageType.Udt)
          {
            arrayMessageProperties[i].Payload = GetCustomObjectFromUDTBytes(m_conn, arrayMessageProperties[i].m_udtTypeName, tmpArray);

            //we check to see if the value is null
            if (arrayMessageProperties[i].Payload == null)
            {
              UDTNamedType udtType = GetUDTType(m_conn, arrayMessageProperties[i].m_udtTypeName);
              try
              {
                //Set the UDT to null
                arrayMessageProperties[i].Payload = udtType.GetNullCustomValue(m_conn);
              }
              catch (Exception e)
              {
                //if the exception is ORA-50072, that means
                //that the SetValue is not supported for the udt
                //so we set the UDT to null value here.
                if (e.Message.Contains("ORA-50072", StringComparison.CurrentCultureIgnoreCase))
                {
                  arrayMessageProperties[i].Payload = null;
                }
                else
                {
                  throw;
                }
              }
            }
          }
          else
          {
            arrayMessageProperties[i].Payload = tmpArray;
          }
        }

      }
      catch (Exception e)
      {
        throw e;
      }

      return arrayMessageProperties;
    }

    internal static OracleAQAgent Listen(OracleConnection conn, OracleAQAgent[] agents, int waitTime)
    {
      OracleAQAgent aqAgent = null;
      try
      {
        aqAgent = AQUsingDbmsAQ.ListenInfoFromDbmsAQCommandExecution(conn, agents, waitTime);
      }
      catch (OracleException ex)
      {
        // Found a timeout condition error
        if (ex.ErrorCode == 25254) //ORA-25254: time-out occurred while waiting to perform operation
        {
          return null;
        }
        else
        {
          throw;
        }
      }
      return aqAgent;
    }

    internal int GetUDTBytesFromCustomObject(OracleConnection conn, string udtTypeName, object udtPayLoad, out byte[] toid)
    {
      UDTNamedType udtType = GetUDTType(conn, udtTypeName);
      toid = udtType.TOID;

      m_saveUdtValue = new object[1];
      return m_paramImpl.SetUDTDataInBytes(conn, udtType, udtPayLoad, out m_udtValInBytes, out m_saveUdtValue[0]);
    }

    //Used for UDT inputs
    internal byte[] m_udtValInBytes;
    internal object[] m_saveUdtValue;

    internal OracleParameterImpl m_paramImpl = new OracleParameterImpl();

    internal object GetCustomObjectFromUDTBytes(OracleConnection conn, string udtTypeName, byte[] udtPayLoad)
    {
      if (udtPayLoad == null)
        return null;

      UDTNamedType udtType = GetUDTType(conn, udtTypeName);

      List<ArraySegment<byte>> byteList = new List<ArraySegment<byte>>();
      byteList.Add(new ArraySegment<byte>(udtPayLoad));
      UDTPickleContextReader pickleReader = UDTPickleContextReader.CreateUDTPickleReader(byteList, udtPayLoad.Length);

      IUDTPickleNamedInst udtInst = null;
      udtInst = udtType.CreateUDTInstance(conn, udtInst, pickleReader);

      //by this time, we have a fully populated
      // UDT PickleInstance. Now, call GetCustomValue on it
      // to obtain the managed object from the UDT.
      object retVal = udtInst.GetCustomValue(conn);
      udtInst.ReleaseResource();
      return retVal;
    }

    internal UDTNamedType GetUDTType(OracleConnection conn, string udtTypeName)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry,
            OracleTraceClassName.OracleParameter, OracleTraceFuncName.GetUDTType, conn?.TraceObj);
      }

      string typeName = null;
      string schemaName = null;
      UDTNamedType retVal = null;

      try
      {
        if (retVal == null)
        {
          if (!String.IsNullOrEmpty(udtTypeName))
          {
            UDTSQLName.GetSQLName(conn, udtTypeName, out schemaName, out typeName, true);
            retVal = conn.GetUDTTypeFromCache(schemaName, typeName);

            if (!retVal.IsSupportedType)
            {
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                  OracleTraceClassName.OracleParameter, OracleTraceFuncName.GetUDTType,
                  (retVal.UDTTypeCode.ToString() + ":" + udtTypeName));
              throw new NotSupportedException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_NOT_SUPPORTED,
                          Trace.s_eventLogSource,
                          (retVal.UDTTypeCode.ToString() + ":" + udtTypeName)));
            }
          }
          else
          {
            throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.PRM_INVALID_BIND,
                                        "OracleAQQueueImpl.UDTTypeName"));
          }
        }
      }
      catch (Exception ex)
      {
        OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error,
          OracleTraceClassName.OracleParameter, OracleTraceFuncName.GetUDTType, 
          conn?.TraceObj, ex);
        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit,
              OracleTraceClassName.OracleParameter, OracleTraceFuncName.GetUDTType, conn?.TraceObj);
        }
      }
      return retVal;
    }
  }
}
#endregion
