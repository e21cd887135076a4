/*
 * Converts JSON column data between Oracle's binary OSON form and plain JSON text. GetJsonString
 * fetches the column's complete bytes through GetBytes, which delegates to
 * OracleBlobImpl.GetCompleteBlobData. Decode then rebuilds an OracleJsonValue tree from those
 * bytes and serializes it to a string. Encode goes the other way: it reads UTF-8 text with
 * Utf8JsonReader and streams it into a binary generator that writes OSON into memory. Both
 * conversions close their writer in the try block and null the reference, so the finally block
 * closes it again only when an exception cut the normal path short.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using OracleInternal.Common;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Sql;

namespace OracleInternal.ServiceObjects
{
  /// <summary>
  /// Helper methods for Encoding and Decoding of JSON data
  /// </summary>
  internal class OracleJsonImpl
  {
    /// <summary>
    /// Defines Max size of JSON(even with indexes)
    /// </summary>
    internal const int JSON_MAX_SIZE = 33554432;

    /// <summary>
    /// Default prefetch size for JSON
    /// </summary>
    internal const int JSON_DEFAULT_PREFETCH_SIZE = 33554432;

    /// <summary>
    /// Avg size of JSON for sort calculation
    /// </summary>
    internal const int JSON_AVG_Size = 0;

    /// <summary>
    /// Get Bytes[] for given JSON(OSON) column
    /// </summary>
    internal static byte[] GetBytes(int currentRow, int columnIndex, OracleConnectionImpl connImpl, byte[] lobLocator, DataUnmarshaller dataUnmarshaller, OracleInternal.TTC.Accessors.TTCJsonAccessor jsonAccessor, ref OracleBlobImpl oraBlobImpl)
    {
      OracleBlobImpl.OBGetCompleteBlobData_RefAndOutParamArgCtx commonCtx = new OracleBlobImpl.OBGetCompleteBlobData_RefAndOutParamArgCtx();
      // The context is passed in and returned by value, so the result must be read from the
      // returned instance's m_retVal.
      commonCtx = OracleBlobImpl.GetCompleteBlobData(currentRow, columnIndex, connImpl, lobLocator, dataUnmarshaller, jsonAccessor, commonCtx, false);
      return commonCtx.m_retVal;
    }


    /// <summary>
    /// Get string for given JSON(OSON) column
    /// </summary>
    internal static string GetJsonString(int currentRow, int columnIndex, OracleConnectionImpl connImpl, byte[] lobLocator, DataUnmarshaller dataUnmarshaller, OracleInternal.TTC.Accessors.TTCJsonAccessor jsonAccessor, ref OracleBlobImpl oraBlobImpl)
    {
      byte[] completeBlob = GetBytes(currentRow, columnIndex, connImpl, lobLocator, dataUnmarshaller, jsonAccessor, ref oraBlobImpl);
      return Decode(completeBlob);
    }


      /// <summary>
      /// Decode OSON to Plain JSON(string)
      /// </summary>
    internal static string Decode(byte[] oson) 
    {
      // Oson to OracleJsonValue(tree)
      OsonContext oCtx = new OsonContext(new OsonBuffer(new MemoryStream(oson)));
      // Parsing starts at the tree segment offset taken from the OSON header, not at byte zero of
      // the buffer.
      OracleJsonValue jsonObj = (OracleJsonValue)OsonStructure.GetValueInternal(oCtx.GetHeader().GetTreeSegmentOffset(), oCtx.GetFactory(), oCtx);

      // OracleJsonValue to String
      StringWriter sw = new StringWriter();
      OracleJsonSerializer jsonSerializer = null;
      try
      {
        string result;
        jsonSerializer = new OracleJsonSerializer(sw);
        jsonSerializer.Write(jsonObj);
        jsonSerializer.Close();
        sw.Close();

        // Clearing the reference tells the finally block the serializer is already closed, so it
        // is not closed twice.
        jsonSerializer = null;

        // StringWriter keeps its buffer after Close, so ToString still returns the serialized text
        // here.
        result = sw.ToString();
        return result;
      }
      finally {
        try
        {
          if (jsonSerializer != null)
          {
            jsonSerializer.Close();
          }
          if (sw != null)
          {
            sw.Dispose();
          }
        }
        catch (Exception e)
        {
          // Cleanup errors are only traced and swallowed, so they cannot replace the returned
          // string or the exception already propagating.
          if (ProviderConfig.m_bTraceLevelPrivate) Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.OracleJsonImpl, OracleTraceFuncName.Decode, "Free used objects : " + e.Message);
        }
      }
    }


    /// <summary>
    /// Encoding Plain JSON(string) to OSON 
    /// </summary>
    internal static byte[] Encode(string jsonStr)
    {
      // Utf8JsonReader works only on UTF-8 bytes, so the string is encoded first; malformed JSON
      // makes the reader throw during WriteParser.
      byte[] jsonstr = Encoding.UTF8.GetBytes(jsonStr);
      var utf8Reader = new Utf8JsonReader(jsonstr);
     
      //Json Encoding to Oson
      MemoryStream rawData = null;
      OracleJsonGenerator jsonOsonGenerator = null;
      try
      {
        byte[] result;
        OracleJsonFactory Factory = new OracleJsonFactory();
        rawData = new MemoryStream();
        jsonOsonGenerator = Factory.createJsonBinaryGenerator(rawData);
        jsonOsonGenerator.WriteParser(utf8Reader);
        // The generator is closed before ToArray, so anything it writes on close is included in
        // the captured bytes.
        jsonOsonGenerator.Close();

        jsonOsonGenerator = null;

        // ToArray copies the stream contents, so the result stays valid after rawData is disposed
        // in the finally block.
        result = rawData.ToArray();
        return result;
      }
      finally
      {
        // As in Decode, a failure while releasing the stream or generator is traced and swallowed.
        try
        {
          if (rawData != null)
          {
            rawData.Dispose();
          }
          if (jsonOsonGenerator != null)
          {
            jsonOsonGenerator.Close();
          }
        }
        catch (Exception e)
        {
          if (ProviderConfig.m_bTraceLevelPrivate) Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.OracleJsonImpl, OracleTraceFuncName.Decode, "Free used objects : " + e.Message);
        }
      }
    }
  }
}
