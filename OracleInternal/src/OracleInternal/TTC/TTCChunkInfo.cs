/*
 * Writes a piggyback function message with function code 190 that carries up to three optional
 * strings: a sharding key, a super-sharding key and a chunk name. Each non-null string is
 * converted to bytes with the database character set. Then the function header, three
 * pointer-and-length slots, a flag word and the data bytes are marshalled in that order. A missing
 * value gets a null pointer and a zero length, and its data is skipped.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;

#nullable disable
namespace OracleInternal.TTC;

/// <summary>
/// Function 190 that adds sharding key, super-sharding key and chunk name to the next call as a
/// piggyback.
/// </summary>
internal class TTCChunkInfo : TTCFunction
{
  /// <summary>
  /// These are single bits, so they can be combined with OR into the one flag word.
  /// </summary>
  private static int KPDXSHCHUNKINFOFLAGS_KEY = 1;
  private static int KPDXSHCHUNKINFOFLAGS_CHUNK = 2;
  private static int KPDXSHCHUNKINFOFLAGS_SGKEY = 4;

  /// <summary>
  /// AddAsPiggyback sets m_ttcCode to 17 again, so the value set here is not the only place it
  /// comes from.
  /// </summary>
  internal TTCChunkInfo(MarshallingEngine mEngine) : base(mEngine, (byte) 190, (byte) 0)
  {
    this.m_ttcCode = (short) 17;
  }

  internal void AddAsPiggyback(string shardingKey, string superShardingKey, string chunkName)
  {
    if (ProviderConfig.m_bTraceLevelPrivate)
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Method_131328, OracleTraceClassName.TTCChunkInfo, OracleTraceFuncName.AddAsPiggyback, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
    this.m_ttcCode = (short) 17;
    byte[] shardingKeyBytes = (byte[]) null;
    byte[] superShardingKeyBytes = (byte[]) null;
    byte[] chunkNameBytes = (byte[]) null;
    // Each non-null input sets its own flag bit; for example a sharding key and a chunk name give
    // 1 | 2 = 3.
    int flags = 0;
    try
    {
      if (shardingKey != null)
      {
        // The header below records the byte length, not the string length, and the two can differ
        // with a multibyte database character set.
        shardingKeyBytes = this.m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(shardingKey, 0, shardingKey.Length, true);
        flags |= TTCChunkInfo.KPDXSHCHUNKINFOFLAGS_KEY;
      }
      if (superShardingKey != null)
      {
        superShardingKeyBytes = this.m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(superShardingKey, 0, superShardingKey.Length, true);
        flags |= TTCChunkInfo.KPDXSHCHUNKINFOFLAGS_SGKEY;
      }
      if (chunkName != null)
      {
        chunkNameBytes = this.m_marshallingEngine.m_dbCharSetConv.ConvertStringToBytes(chunkName, 0, chunkName.Length, true);
        flags |= TTCChunkInfo.KPDXSHCHUNKINFOFLAGS_CHUNK;
      }
      this.m_ttcCode = (short) 17;
      // The header is written only after all three conversions, so a conversion error is thrown
      // before any bytes of this function are marshalled.
      this.WriteFunctionHeader();
      // Headers go in key, chunk, super-key order, which differs from the flag order; the data
      // bytes below must follow the header order.
      if (shardingKeyBytes != null)
      {
        this.m_marshallingEngine.MarshalPointer();
        this.m_marshallingEngine.MarshalUB4((long) shardingKeyBytes.Length);
      }
      else
      {
        this.m_marshallingEngine.MarshalNullPointer();
        this.m_marshallingEngine.MarshalUB4(0L);
      }
      if (chunkNameBytes != null)
      {
        this.m_marshallingEngine.MarshalPointer();
        this.m_marshallingEngine.MarshalUB4((long) chunkNameBytes.Length);
      }
      else
      {
        this.m_marshallingEngine.MarshalNullPointer();
        this.m_marshallingEngine.MarshalUB4(0L);
      }
      if (superShardingKeyBytes != null)
      {
        this.m_marshallingEngine.MarshalPointer();
        this.m_marshallingEngine.MarshalUB4((long) superShardingKeyBytes.Length);
      }
      else
      {
        this.m_marshallingEngine.MarshalNullPointer();
        this.m_marshallingEngine.MarshalUB4(0L);
      }
      // The flag word follows all three slots whatever is present; for example, a chunk name alone
      // gives a null slot, a pointer slot, a null slot and flags 2.
      this.m_marshallingEngine.MarshalUB4((long) flags);
      if (shardingKeyBytes != null)
        this.m_marshallingEngine.MarshalCHR(shardingKeyBytes);
      if (chunkNameBytes != null)
        this.m_marshallingEngine.MarshalCHR(chunkNameBytes);
      // This return skips only the last data write, and the finally block still writes the end
      // trace.
      if (superShardingKeyBytes == null)
        return;
      this.m_marshallingEngine.MarshalCHR(superShardingKeyBytes);
    }
    catch (Exception ex)
    {
      // Errors are logged and rethrown, so a caller never sends a partly written piggyback.
      OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Exception_268566528, OracleTraceClassName.TTCChunkInfo, OracleTraceFuncName.AddAsPiggyback, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj, ex);
      throw;
    }
    finally
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.MethodEnd_131584, OracleTraceClassName.TTCChunkInfo, OracleTraceFuncName.AddAsPiggyback, this.m_marshallingEngine?.m_oracleCommunication?.TraceObj);
    }
  }
}
