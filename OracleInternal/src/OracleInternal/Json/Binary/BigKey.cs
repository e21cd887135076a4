/*
 * Holds a key as UTF-8 bytes together with its Ohash value, and orders keys by hash, then by byte
 * length, then byte by byte.
 */
using System;
using System.Text;

namespace OracleInternal.Json.Binary
{
    internal class BigKey : IComparable
    {
        internal byte[] key;
        internal int hash;

        public BigKey(string key)
        {
            this.key = Encoding.UTF8.GetBytes(key);
            this.hash = OsonHeader.Ohash(key, null);
        }

        public int CompareTo(object obj)
        {
            BigKey c = obj as BigKey;
            // Ohash values fit in 16 bits, so this subtraction cannot overflow; e.g. hashes 5 and
            // 300 give -295.
            if (c.hash != this.hash)
            {
                return this.hash - c.hash;
            }
            if (this.key.Length != c.key.Length)
            {
                return this.key.Length - c.key.Length;
            }
            int ret = 0;
            for (int i = 0; i < this.key.Length; i++)
            {
                // Bytes compare unsigned, so 0xC3 sorts after 0x41; keys equal in every byte end
                // with 0.
                ret = this.key[i].CompareTo(c.key[i]);
                if (ret != 0)
                {
                    break;
                }
            }
            return ret;
        }
    }
}
