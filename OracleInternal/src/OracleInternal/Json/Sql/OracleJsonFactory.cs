using System;
using OracleInternal.Json.Common;
using OracleInternal.Json.Binary;
using System.IO;

namespace OracleInternal.Json.Sql
{
  internal sealed class OracleJsonFactory
  {
    /// <summary>
    /// Binary generators share this pool. One factory instance should be reused so pooled state is
    /// actually reused.
    /// </summary>
    private OsonGeneratorStatePool generatorPool = new OsonGeneratorStatePool();

    private const bool DISABLE_GENERATOR_POOL = false;

    private const int DEFAULT_BUFFER_SIZE = 8192;

    public OracleJsonFactory()
    {
    }

    /// <summary>
    /// Create an OracleJsonValue instance from a json binary input stream.
    /// </summary>
    /// <param name="inStream"></param>
    /// <returns></returns>
    public OracleJsonValue createJsonBinaryValue(Stream inStream)
    {
      // The whole stream is buffered in memory before parsing, and the stream is closed afterward.
      ByteBuffer inBuffer = ByteBuffer.Wrap(readInputStream(inStream));
      return createJsonBinaryValue(inBuffer);
    }

    /// <summary>
    /// Create an OracleJsonValue instance from a json binary input stream.
    /// </summary>
    /// <param name="inBuffer"></param>
    /// <returns></returns>
    public OracleJsonValue createJsonBinaryValue(ByteBuffer inBuffer)
    {
      OsonContext context = new OsonContext(new OsonBuffer(inBuffer));
      // Parsing starts at the tree segment offset given in the header. The result must be an
      // OracleJsonValue, or the cast throws.
      return (OracleJsonValue)(OsonStructure.GetValueInternal(
          (int)context.GetHeader().GetTreeSegmentOffset(), context.GetFactory(), context));
    }

    /// <summary>
    /// Gets an OracleJsonGenerator instance to write json data to a json binary output stream.
    /// </summary>
    /// <param name="outStream"></param>
    /// <returns></returns>
    public OracleJsonGenerator createJsonBinaryGenerator(Stream outStream)
    {
        return new OsonGenerator(generatorPool, outStream);
    }

    /// <summary>
    /// Gets an OracleJsonGenerator instance to write json data to  a json text output stream.
    /// </summary>
    /// <param name="outStream"></param>
    /// <returns></returns>
    public OracleJsonGenerator createJsonTextGenerator(Stream outStream)
    {
      return new OracleJsonSerializer(outStream);
    }

    /// <summary>
    /// Gets an OracleJsonGenerator instance to write json data to a json text output stream.
    /// </summary>
    /// <param name="outWriter"></param>
    /// <returns></returns>
    public OracleJsonGenerator createJsonTextGenerator(System.IO.TextWriter outWriter)
    {
      return new OracleJsonSerializer(outWriter);
    }

    /// <summary>
    /// Create an empty OracleJsonObject instance
    /// </summary>
    /// <returns></returns>
    public OracleJsonObject createObject()
    {
      return new OracleJsonObject();
    }

    /// <summary>
    /// Create an empty OracleJsonArray instance
    /// </summary>
    /// <returns></returns>
    public OracleJsonArray createArray()
    {
      return new OracleJsonArray();
    }

    /// <summary>
    /// Create an OracleJsonObject instance from an existing one
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public OracleJsonObject createObject(OracleJsonObject other)
    {
      return new OracleJsonObject(other);
    }

    /// <summary>
    /// Create an OracleJsonArray instance from an existing one
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public OracleJsonArray createArray(OracleJsonArray other)
    {
      return new OracleJsonArray(other);
    }

    /// <summary>
    /// Create an json string instance from a char array(assume UTF16) 
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public OracleJsonString createString(string value)
    {
      // A null value throws NullReferenceException.
      return new OracleJsonString(value.ToCharArray());
    }

    /// <summary>
    /// Create a json number instance from a decimal value
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public OracleJsonDecimal createDecimal(decimal value)
    {
      return new OracleJsonDecimal(value);
    }

    /// <summary>
    /// create a json number instance from an int value
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public OracleJsonDecimal createDecimal(int value)
    {
      return new OracleJsonDecimal(value);
    }

    /// <summary>
    /// Create a json number instance from a long value
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public OracleJsonDecimal createDecimal(long value)
    {
      return new OracleJsonDecimal(value);
    }

    /// <summary>
    /// Create a json number instance from a float value
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public OracleJsonFloat createFloat(float value)
    {
      return new OracleJsonFloat(value);
    }

    /// <summary>
    /// Create a json number instance from a double value
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public OracleJsonDouble createDouble(double value)
    {
      return new OracleJsonDouble(value);
    }

    /// <summary>
    /// create a json binary instance
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public OracleJsonBinary createBinary(byte[] value)
    {
      return new OracleJsonBinary(value, false);
    }

    /// <summary>
    /// Create a true or false value
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public OracleJsonValue createBoolean(bool value)
    {
      // Returns the shared singletons rather than new instances, so reference comparisons against
      // TRUE and FALSE keep working.
      if (value == false)
      {
        return OracleJsonValue.FALSE;
      }
      else
      {
        return OracleJsonValue.TRUE;
      }

    }

    /// <summary>
    /// Create a null value
    /// </summary>
    /// <returns></returns>
    public OracleJsonValue createNull()
    {
      // Returns the shared singleton that IsNull and Remove compare against by reference.
      return OracleJsonValue.NULL;
    }

    /// <summary>
    /// Create a json timestamp instance
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public OracleJsonTimestamp createTimestamp(DateTime value)
    {
      return new OracleJsonTimestamp(value);
    }

    /// <summary>
    /// Create a json date instance
    /// </summary>
    /// <param name="i"></param>
    /// <returns></returns>
    public OracleJsonDate createDate(DateTime i)
    {
      return new OracleJsonDate(i);
    }

    /// <summary>
    /// Create a json intervalDS instance
    /// </summary>
    /// <param name="d"></param>
    /// <returns></returns>
    public OracleJsonIntervalDS createIntervalDS(TimeSpan d)
    {
      return new OracleJsonIntervalDS(d);
    }

    /// <summary>
    /// Create a json intervalYM instance
    /// </summary>
    /// <param name="p"></param>
    /// <returns></returns>
    public OracleJsonIntervalYM createIntervalYM(Period p)
    {
      return new OracleJsonIntervalYM(p);
    }

    private static byte[] readInputStream(Stream inStream) 
    {
      try 
      {
        byte[] readBuffer = new byte[DEFAULT_BUFFER_SIZE];
        int nRead;
        MemoryStream readData = new MemoryStream();
        // Reads in chunks of 8192 bytes until Read returns 0, which marks end of stream.
        while ((nRead = inStream.Read(readBuffer, 0, DEFAULT_BUFFER_SIZE)) > 0)
        {
          readData.Write(readBuffer, 0, nRead);
        }
        // The input stream is closed only on success. If an IOException is thrown, it is left
        // open.
        inStream.Close();
        return readData.ToArray();
      } 
      catch (IOException e) 
      {
        // Only IOException is wrapped. Other exceptions propagate unchanged.
        throw OracleJsonExceptions.IO.Create(OracleJsonExceptions.ORACLE_FACTORY, e);
      }
    }
  }
}
