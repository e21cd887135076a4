namespace OracleInternal.Sharding
{
  /// <summary>
  /// This class implements Oracle's new hashing algorithm from KGG module.
  /// </summary>
  internal class KggHashGenerator
  {
    /// <summary>
    /// Computes the hash value of the specified array.
    /// </summary>
    /// <param name="buffer">The value to compute the hash value for</param>
    /// <returns>The hash value.</returns>
    internal static int hash(byte[] buffer)
    {
      // Hashes the whole array with a seed of 0. A null buffer throws.
      return hash(buffer, 0, buffer.Length, 0);
    }

    /// <summary>
    /// This implements the main hash algorithm.
    /// </summary>
    internal static int hash(byte[] k, int start, int end, int thebase)
    {
      // The end argument is an exclusive index, not a count.
      int length = end - start;
      int len = length;
      int i = start;
      // This is 0x9E3779B9 read as a signed int.
      const int CONSTVAL = -1640531527;
      int a = CONSTVAL;
      int b = CONSTVAL;
      int c = CONSTVAL;
      int d = thebase;

      // The loop uses >= 0, so it always makes one pass more than the number of full 16-byte
      // blocks. An empty input still mixes once, and an input of exactly 16 bytes makes a second
      // pass with no data.
      while (len >= 0)
      {
        int wa = 0;
        int wb = 0;
        int wc = 0;
        int wd = 0;
        // Nonzero while at least one full 16-byte block remains. In that case all 16 bytes are
        // read, and otherwise only the remaining len & 15 bytes are.
        long roundedLen = len & 0xfffffff0;
        int remainderLen = roundedLen != 0 ? 16 : len & 0x0f;
        int[] adjusted = {0, 0, 0, 0};
        for (int z = remainderLen; z > 0; z--)
        {
          // Packs the bytes little-endian into four 32-bit words. Byte z-1 goes to word (z-1)/4,
          // at bit offset ((z-1)%4)*8.
          adjusted[((z - 1) / 4)] |= (k[i + (z-1)] & 0xFF) << (((z - 1) % 4) * 8);
        }
        wa = adjusted[0];
        wb = adjusted[1];
        wc = adjusted[2];
        wd = adjusted[3];
        // Only the last pass adds the total length, with the fourth word shifted up 8 bits. For a
        // 5-byte input, d gains 5 plus the shifted word.
        d += ((roundedLen == 0) ? length + (wd << 8) : wd);
        a += wa;
        b += wb;
        c += wc;
        a += d;
        d += a;
        // The unsigned shifts are logical, unlike the left shifts. Changing either kind would
        // change every hash and break routing.
        a ^= (int)((uint)a >> 7);
        b += a;
        a += b;
        b ^= b << 13;
        c += b;
        b += c;
        c ^= (int)((uint)c >> 17);
        d += c;
        c += d;
        d ^= d << 9;
        a += d;
        d += a;
        a ^= (int)((uint)a >> 3);
        b += a;
        a += b;
        b ^= b << 7;
        c += b;
        b += c;
        c ^= (int)((uint)c >> 15);
        d += c;
        c += d;
        d ^= d << 11;
        i += 16;
        len = len - 16;
      }

      return d;
    }
  }
}
