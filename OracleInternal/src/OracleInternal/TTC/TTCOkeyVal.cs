/*
 * Builds a TTC request, with function code 154, that sets and/or clears one namespace of string
 * key/value pairs through the marshalling engine. WriteMessage writes the header, then the
 * namespace pointer and length, the pair count, a flag word and the namespace bytes. It then sends
 * all the pairs in a single key/value block. ReInit only wraps the base reset in trace entry/exit
 * and error reporting. Keys and values are checked against their size limits after conversion to
 * the database character set, so the limits count bytes rather than characters.
 */
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.Network;
using OracleInternal.ServiceObjects;

#nullable disable
namespace OracleInternal.TTC
{
    internal class TTCOkeyVal : TTCFunction
    {
        /// <summary>
        /// Flag bits OR-ed into the UB2 flag word by WriteMessage: this one is set whenever at
        /// least one pair is sent, the next one whenever the namespace's m_bClear is true.
        /// </summary>
        internal const byte KVASET_KPDUSR = 1;
        internal const byte KVACLA_KPDUSR = 2;
        /// <summary>
        /// Byte limits applied to each converted key and value; a key of 100 characters that each
        /// take two bytes in the database charset becomes 200 bytes and is rejected.
        /// </summary>
        internal const int KVALDF_KVALKYL_MAX = 128;
        internal const int KVALDF_KVALVLL_MAX = 65536;

        internal TTCOkeyVal(MarshallingEngine marshallingEngine) : base(marshallingEngine, 154, 0)
        {
        }

        /// <summary>
        /// Delegates the reset to the base class; any failure is reported through HandleError and
        /// then rethrown unchanged.
        /// </summary>
        internal override void ReInit(MarshallingEngine marshallingEngine)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.NetC, OracleTraceClassName.TTCOkeyVal, OracleTraceFuncName.ReInit, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
            try
            {
                base.ReInit(marshallingEngine);
            }
            catch (Exception ex)
            {
                OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.NetC, OracleTraceClassName.TTCOkeyVal, OracleTraceFuncName.ReInit, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj, ex, null);
                throw;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.NetC, OracleTraceClassName.TTCOkeyVal, OracleTraceFuncName.ReInit, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
            }
        }

        internal void WriteMessage(NameSpace nameSpace)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.NetC, OracleTraceClassName.TTCOkeyVal, OracleTraceFuncName.WriteMessage, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
            try
            {
                // A null namespace is rejected before anything is marshalled, so the buffer is
                // left untouched in that case.
                if (nameSpace == null)
                    throw new Exception("nameSpace is null");
                // The message type is set here, before WriteFunctionHeader, so the header is
                // written with it.
                m_ttcCode = 17;
                WriteFunctionHeader();
                byte[] nameSpaceInBytes = null;
                int keyValuePairCount = 0;
                int keyValueFlag = 0;
                // A non-empty namespace is sent as a pointer marker plus its byte length; a null
                // or empty name becomes a null pointer with length 0, and nameSpaceInBytes stays
                // null for the MarshalCHR call below.
                if (!string.IsNullOrEmpty(nameSpace.m_nameSpace))
                {
                    m_marshallingEngine.MarshalPointer();
                    nameSpaceInBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(nameSpace.m_nameSpace, 0, nameSpace.m_nameSpace.Length, true);
                    m_marshallingEngine.MarshalUB4(nameSpaceInBytes.Length);
                }
                else
                {
                    m_marshallingEngine.MarshalNullPointer();
                    m_marshallingEngine.MarshalUB4(0);
                }
                if (nameSpace.m_keyValues != null)
                {
                    keyValuePairCount = nameSpace.m_keyValues.Count;
                }
                // The pair count travels twice: first as a present/absent pointer marker, then as
                // the UB4 count, and both are 0 or null when m_keyValues is null or empty.
                if (keyValuePairCount > 0)
                {
                    m_marshallingEngine.MarshalPointer();
                }
                else
                {
                    m_marshallingEngine.MarshalNullPointer();
                }
                m_marshallingEngine.MarshalUB4(keyValuePairCount);
                // Worked example: 3 pairs with m_bClear true gives 1 | 2 = 3; no pairs with
                // m_bClear true gives 2; no pairs and no clear gives 0.
                if (keyValuePairCount > 0)
                {
                    keyValueFlag = TTCOkeyVal.KVASET_KPDUSR;
                }
                if (nameSpace.m_bClear)
                {
                    keyValueFlag |= TTCOkeyVal.KVACLA_KPDUSR;
                }
                m_marshallingEngine.MarshalUB2(keyValueFlag);
                // A null pointer is always written in this slot.
                m_marshallingEngine.MarshalNullPointer();
                m_marshallingEngine.MarshalCHR(nameSpaceInBytes);
                if (keyValuePairCount > 0)
                {
                    // Keys, values and per-value flags are gathered into parallel arrays indexed
                    // in dictionary enumeration order, so entry i of each array belongs to the
                    // same pair; the flag array is left all zeros.
                    byte[][] ikypointer = new byte[keyValuePairCount][];
                    byte[][] ivlpointer = new byte[keyValuePairCount][];
                    byte[] ivlflg = new byte[keyValuePairCount];
                    int tempIndex = 0;
                    foreach (KeyValuePair<string, string> kvp in nameSpace.m_keyValues)
                    {
                        string key = kvp.Key;
                        // Each key and value is converted and checked one at a time, so the first
                        // oversized key or value stops the loop with an exception before
                        // MarshalKEYVAL runs.
                        byte[] keyInBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(key, 0, key.Length, true);
                        if (keyInBytes.Length > TTCOkeyVal.KVALDF_KVALKYL_MAX)
                        {
                            throw new Exception("Key provided is greater than maximum length of key allowed which is " + KVALDF_KVALKYL_MAX);
                        }
                        string value = kvp.Value;
                        byte[] valueInBytes = m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(value, 0, value.Length, true);
                        if (valueInBytes.Length > TTCOkeyVal.KVALDF_KVALVLL_MAX)
                        {
                            throw new Exception("Value provided is greater than maximum length of value allowed which is " + KVALDF_KVALVLL_MAX);
                        }
                        ikypointer[tempIndex] = keyInBytes;
                        ivlpointer[tempIndex] = valueInBytes;
                        ++tempIndex;
                    }

                    // All pairs go out in one call, after the namespace bytes, and only when at
                    // least one pair exists.
                    m_marshallingEngine.MarshalKEYVAL(ikypointer, ivlpointer, ivlflg, keyValuePairCount);
                }
            }
            catch (Exception ex)
            {
                OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.NetC, OracleTraceClassName.TTCOkeyVal, OracleTraceFuncName.WriteMessage, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj, ex, null);
                throw;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.NetC, OracleTraceClassName.TTCOkeyVal, OracleTraceFuncName.WriteMessage, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
            }
        }
    }
}
