/*
 * Turns a .NET or Oracle value into the byte form used for a sharding key, choosing a conversion
 * by the pair of the value's runtime type and the requested Oracle type. The static constructor
 * fills a dictionary of delegates keyed by that pair once, and convert looks up the exact pair and
 * runs the matching delegate. OracleDecimal targets yield the decimal's binary form without its
 * leading length byte, and date and binary targets yield the Oracle type's bytes. Timestamps are
 * cut to seven bytes when their last four bytes are zero, and OracleString targets are encoded
 * through an I18N.Conv passed in targetExtra. A pair with no entry ends in an ArgumentException.
 */
using System;
using Oracle.ManagedDataAccess.Types;
using Oracle.ManagedDataAccess.Client;
using System.Collections.Generic;

namespace OracleInternal.Sharding
{
  internal class DotnetToDotnetConverter
  {
    /// <summary>
    /// Returns the key bytes for src as the Oracle type target. A null src gives null without a
    /// lookup.
    /// </summary>
    public static byte[] convert(object src,
                                 Type target,
                                 OracleConnection conn,
                                 object srcExtra,
                                 object targetExtra)
    {
      try
      {
        if (src == null)
          return null;
        // The lookup uses the exact runtime type of src, so for example a boxed int asked for as
        // OracleDate, or a type derived from a registered source, finds no entry.
        Key key = new Key(src.GetType(), target);
        // The dictionary indexer throws KeyNotFoundException for an unregistered pair, which the
        // catch below turns into an ArgumentException.
        ConvertDel del = CONVERTERS[key];
        if (del != null)
          return del(src, target, conn, srcExtra, targetExtra);
      }
      catch (KeyNotFoundException)
      {
        // A KeyNotFoundException raised inside a delegate also lands here, while other exceptions
        // such as ArgumentNullException from a missing converter pass through unchanged.
        throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_KEY_VALUE));
      }

      return null;
    }

    /// <summary>
    /// Written only by the static constructor and read by convert.
    /// </summary>
    static Dictionary<Key, ConvertDel> CONVERTERS = new Dictionary<Key, ConvertDel>();
    /// <summary>
    /// Runs once, before convert first touches CONVERTERS. Dictionary.Add throws on a repeated Key,
    /// so each source and target pair can be registered only once.
    /// </summary>
    static DotnetToDotnetConverter()
    {
      CONVERTERS.Add(new Key(typeof(byte), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       // A boxed byte must be unboxed as byte before it can be widened to int for
                       // the OracleDecimal constructor; a direct (int) unbox would throw
                       // InvalidCastException.
                       OracleDecimal dst = new OracleDecimal((int)(byte)src);
                       byte[] data = dst.BinData;
                       // BinData's first byte gives how many bytes follow, and only those are
                       // copied. For example, if data[0] is 3, rc becomes data[1], data[2] and
                       // data[3].
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(byte), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       // targetExtra must be an I18N.Conv; a null or any other type makes the
                       // as-cast null and raises ArgumentNullException.
                       I18N.Conv conv = targetExtra as I18N.Conv;
                       if (conv == null)
                         throw new ArgumentNullException(nameof(conv));
                       // The byte is written as decimal digits, so 7 becomes "7" before encoding.
                       string val = ((byte)src).ToString();
                       return conv.ConvertStringToBytes(val, 0, val.Length, true);
                     });
      CONVERTERS.Add(new Key(typeof(byte[]), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       OracleDecimal dst = new OracleDecimal(src as byte[], false);
                       byte[] data = dst.BinData;
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(byte[]), typeof(OracleDate)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       OracleDate dst = new OracleDate(src as byte[]);
                       return dst.BinData;
                     });
      CONVERTERS.Add(new Key(typeof(byte[]), typeof(OracleBinary)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       OracleBinary dst = new OracleBinary(src as byte[]);
                       return dst.Value;
                     });
      // Hands back the caller's array itself, with no encoding or copy, so later changes to that
      // array show in the returned key.
      CONVERTERS.Add(new Key(typeof(byte[]), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       return src as byte[];
                     });
      CONVERTERS.Add(new Key(typeof(byte[]), typeof(OracleTimeStamp)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       OracleTimeStamp dst = new OracleTimeStamp(src as byte[]);
                       byte[] data = dst.BinData;
                       // An 11-byte value whose bytes 7 to 10 are all zero is cut to its first 7
                       // bytes. Any other length or content, or a null BinData, is returned as it
                       // is.
                       if(data != null && data.Length == 11 &&
                                 data[7] == 0 &&
                                 data[8] == 0 &&
                                 data[9] == 0 &&
                                 data[10] == 0)
                       {
                         byte[] rc = new byte[7];
                         Array.Copy(data, rc, 7);
                         return rc;
                       }
                       return data;
                     });
      CONVERTERS.Add(new Key(typeof(DateTime), typeof(OracleDate)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       OracleDate dst = new OracleDate((DateTime)src);
                       return dst.BinData;
                     });
      CONVERTERS.Add(new Key(typeof(DateTime), typeof(OracleTimeStamp)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       // Follows the same trimming rule as the byte[] timestamp converter.
                       OracleTimeStamp dst = new OracleTimeStamp((DateTime)src);
                       byte[] data = dst.BinData;
                       if(data != null && data.Length == 11 &&
                                 data[7] == 0 &&
                                 data[8] == 0 &&
                                 data[9] == 0 &&
                                 data[10] == 0)
                       {
                         byte[] rc = new byte[7];
                         Array.Copy(data, rc, 7);
                         return rc;
                       }
                       return data;
                     });
      CONVERTERS.Add(new Key(typeof(decimal), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       OracleDecimal dst = new OracleDecimal((decimal)src);
                       byte[] data = dst.BinData;
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(decimal), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       I18N.Conv conv = targetExtra as I18N.Conv;
                       if (conv == null)
                         throw new ArgumentNullException(nameof(conv));
                       // decimal.ToString() with no arguments formats with the current culture, so
                       // the encoded bytes can differ between cultures for the same value, for
                       // example "1.5" against "1,5".
                       string val = ((decimal)src).ToString();
                       return conv.ConvertStringToBytes(val, 0, val.Length, true);
                     });
      CONVERTERS.Add(new Key(typeof(double), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       OracleDecimal dst = new OracleDecimal((double)src);
                       byte[] data = dst.BinData;
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(double), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       I18N.Conv conv = targetExtra as I18N.Conv;
                       if (conv == null)
                         throw new ArgumentNullException(nameof(conv));
                       // double.ToString() uses the current culture and default formatting, so the
                       // text and the bytes depend on both.
                       string val = ((double)src).ToString();
                       return conv.ConvertStringToBytes(val, 0, val.Length, true);
                     });
      CONVERTERS.Add(new Key(typeof(float), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       OracleDecimal dst = new OracleDecimal((float)src);
                       byte[] data = dst.BinData;
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(float), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       I18N.Conv conv = targetExtra as I18N.Conv;
                       if (conv == null)
                         throw new ArgumentNullException(nameof(conv));
                       string val = ((float)src).ToString();
                       return conv.ConvertStringToBytes(val, 0, val.Length, true);
                     });
      CONVERTERS.Add(new Key(typeof(int), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       // Same prefix removal as the other OracleDecimal targets.
                       OracleDecimal dst = new OracleDecimal((int)src);
                       byte[] data = dst.BinData;
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(int), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       I18N.Conv conv = targetExtra as I18N.Conv;
                       if (conv == null)
                         throw new ArgumentNullException(nameof(conv));
                       string val = ((int)src).ToString();
                       return conv.ConvertStringToBytes(val, 0, val.Length, true);
                     });
      CONVERTERS.Add(new Key(typeof(long), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       OracleDecimal dst = new OracleDecimal((long)src);
                       byte[] data = dst.BinData;
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(long), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       I18N.Conv conv = targetExtra as I18N.Conv;
                       if (conv == null)
                         throw new ArgumentNullException(nameof(conv));
                       string val = ((long)src).ToString();
                       return conv.ConvertStringToBytes(val, 0, val.Length, true);
                     });
      CONVERTERS.Add(new Key(typeof(OracleBinary), typeof(OracleBinary)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       // An OracleBinary key is its Value bytes.
                       return ((OracleBinary)src).Value;
                     });
      CONVERTERS.Add(new Key(typeof(OracleDate), typeof(OracleDate)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       return ((OracleDate)src).BinData;
                     });
      CONVERTERS.Add(new Key(typeof(OracleDecimal), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       // The length prefix and trailing padding are dropped, as for the other
                       // OracleDecimal sources.
                       byte[] data = ((OracleDecimal)src).BinData;
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(OracleString), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       I18N.Conv conv = targetExtra as I18N.Conv;
                       if (src == null)
                         throw new ArgumentNullException(nameof(src), 
                                                         OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_NULL_KEY));
                       if (conv == null)
                         throw new ArgumentNullException(nameof(conv));
                       // The OracleString's Value text is encoded through conv just like a plain
                       // string.
                       string val = ((OracleString)src).Value;
                       return conv.ConvertStringToBytes(val, 0, val.Length, true);
                     });
      CONVERTERS.Add(new Key(typeof(OracleTimeStamp), typeof(OracleTimeStamp)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       // The given timestamp's bytes go through the same 11-to-7 byte trimming
                       // rule.
                       byte[] data = ((OracleTimeStamp)src).BinData;
                       if (data != null && data.Length == 11 &&
                                 data[7] == 0 &&
                                 data[8] == 0 &&
                                 data[9] == 0 &&
                                 data[10] == 0)
                       {
                         byte[] rc = new byte[7];
                         Array.Copy(data, rc, 7);
                         return rc;
                       }
                       return data;
                     });
      CONVERTERS.Add(new Key(typeof(short), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) =>
                     {
                       // As with byte, the boxed short is unboxed as short first and then widened
                       // to int.
                       OracleDecimal dst = new OracleDecimal((int)(short)src);
                       byte[] data = dst.BinData;
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(short), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       I18N.Conv conv = targetExtra as I18N.Conv;
                       if (conv == null)
                         throw new ArgumentNullException(nameof(conv));
                       string val = ((short)src).ToString();
                       return conv.ConvertStringToBytes(val, 0, val.Length, true);
                     });
      CONVERTERS.Add(new Key(typeof(string), typeof(OracleDate)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       // The text is parsed by the OracleDate constructor; it yields the same
                       // bytes as an OracleDate key would.
                       OracleDate dst = new OracleDate(src as string);
                       return dst.BinData;
                     });
      CONVERTERS.Add(new Key(typeof(string), typeof(OracleDecimal)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       OracleDecimal dst = new OracleDecimal(src as string);
                       byte[] data = dst.BinData;
                       int numBytes = data[0];
                       byte[] rc = new byte[numBytes];
                       Array.Copy(data, 1, rc, 0, numBytes);
                       return rc;
                     });
      CONVERTERS.Add(new Key(typeof(string), typeof(OracleString)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       I18N.Conv conv = targetExtra as I18N.Conv;
                       if (src == null)
                         throw new ArgumentNullException(nameof(src),
                                                         OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_NULL_KEY));
                       if (conv == null)
                         throw new ArgumentNullException(nameof(conv));
                       string val = src as string;
                       return conv.ConvertStringToBytes(val, 0, val.Length, true);
                     });
      CONVERTERS.Add(new Key(typeof(string), typeof(OracleTimeStamp)),
                     (src, target, conn, srcExtra, targetExtra) => {
                       // The parsed timestamp goes through the same trimming rule as the other
                       // timestamp sources.
                       OracleTimeStamp dst = new OracleTimeStamp(src as string);
                       byte[] data = dst.BinData;
                       if (data != null && data.Length == 11 &&
                                 data[7] == 0 &&
                                 data[8] == 0 &&
                                 data[9] == 0 &&
                                 data[10] == 0)
                       {
                         byte[] rc = new byte[7];
                         Array.Copy(data, rc, 7);
                         return rc;
                       }
                       return data;
                     });
    }

    /// <summary>
    /// Shape shared by every entry in CONVERTERS. The registered converters read src and, for
    /// OracleString targets, targetExtra.
    /// </summary>
    private delegate byte[] ConvertDel(object src,
                                       Type target,
                                       OracleConnection conn,
                                       object srcExtra,
                                       object targetExtra);

    /// <summary>
    /// Dictionary key for a source and target type pair, with its hash computed once in the
    /// constructor.
    /// </summary>
    private class Key
    {
      public Key(Type s, Type t)
      {
        source = s;
        target = t;
        int t1 = t.GetHashCode();
        // The target hash is shifted right by one with its low bit moved to the top, so the order
        // of the pair affects the hash, which a plain XOR of the two hashes would not. For
        // example, t1 = 6 gives 3, so hash = s.GetHashCode() ^ 3.
        int rotateRight = (t1 >> 1) | (int)(t1 << (32 - 1));
        hash = s.GetHashCode() ^ rotateRight;
      }

      public override int GetHashCode()
      {
        return hash;
      }

      /// <summary>
      /// rhs is cast directly and must be a Key. The cached hash is compared first, then both types
      /// by reference.
      /// </summary>
      public override bool Equals(object rhs)
      {
        Key key = (Key)rhs;
        return hash == key.hash
            && source == key.source
            && target == key.target;
      }

      /// <summary>
      /// True when that key's source equals or derives from this source and this target equals or
      /// derives from that target.
      /// </summary>
      public bool satisfies(Key that)
      {
        return (that.source.Equals(source) || that.source.IsSubclassOf(source))
            && (target.Equals(that.target) || target.IsSubclassOf(that.target));
      }

      /// <summary>
      /// Formats as "[Source to Target]" using the types' short names.
      /// </summary>
      public String toString()
      {
        return "[" + source.Name + " to " + target.Name + "]";
      }

      private Type source;
      private Type target;
      private int hash;
    }
  }
}
