/*
 * Writes a connection cookie record to the marshalling engine. The record is a leading marker byte
 * of 30, the cookie version, the server protocol, the character sets and the flags. Then come the
 * protocol string and the compile-time and runtime capability arrays, each preceded by a one-byte
 * length.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.ServiceObjects;

#nullable disable
namespace OracleInternal.TTC;

internal static class TTCCookie
{
  /// <summary>
  /// This is written as the second byte of every cookie.
  /// </summary>
  internal static byte s_cookieVersion = 1;

  internal static void WriteMessage(MarshallingEngine mEngine, ConnectionCookie connCookie)
  {
    if (ProviderConfig.m_bTraceLevelPrivate)
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Method_131328, OracleTraceClassName.TTCCookie, OracleTraceFuncName.WriteMessage, mEngine != null ? mEngine.m_oracleCommunication?.TraceObj : null);
    try
    {
      mEngine.MarshalUB1((short) 30);
      mEngine.MarshalUB1((short) TTCCookie.s_cookieVersion);
      mEngine.MarshalUB1(connCookie.m_serverProtocol);
      mEngine.MarshalUB2(connCookie.m_serverCharSet);
      mEngine.MarshalUB1(connCookie.m_serverFlags);
      mEngine.MarshalUB2(connCookie.m_serverNCharSet);
      // The length counts the zero byte written after the string. For example, a 5-byte string is
      // sent as length 6, then the 5 bytes, then 0.
      mEngine.MarshalUB1((short) (connCookie.m_protocolServerString.Length + 1));
      mEngine.MarshalB1Array(connCookie.m_protocolServerString);
      mEngine.MarshalUB1((short) 0);
      mEngine.MarshalUB1((short) connCookie.m_serverCompiletimeCapabilities.Length);
      mEngine.MarshalB1Array(connCookie.m_serverCompiletimeCapabilities);
      // A null runtime capability array is sent with length 0.
      if (connCookie.m_serverRuntimeCapabilities != null)
        mEngine.MarshalUB1((short) connCookie.m_serverRuntimeCapabilities.Length);
      else
        mEngine.MarshalUB1((short) 0);
      mEngine.MarshalB1Array(connCookie.m_serverRuntimeCapabilities);
    }
    catch (Exception ex)
    {
      OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Exception_268566528, OracleTraceClassName.TTCCookie, OracleTraceFuncName.WriteMessage, mEngine != null ? mEngine.m_oracleCommunication?.TraceObj : null, ex);
      throw;
    }
    finally
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.MethodEnd_131584, OracleTraceClassName.TTCCookie, OracleTraceFuncName.WriteMessage, mEngine != null ? mEngine.m_oracleCommunication?.TraceObj : null);
    }
  }
}
