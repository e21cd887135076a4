/*
 * Parses the header of an OSON binary JSON image from an OsonBuffer and builds the field-name
 * dictionaries that map keys to field ids and back. The constructor runs ReadHeader for the magic,
 * version, flags and sizes, then, unless the image is a scalar, reads the small-key dictionary,
 * the long-key dictionary whose counts only a version 3 or later header supplies, and any update
 * header that follows the tree segment. treeSegmentOffset ends up pointing past the dictionaries
 * at the tree data. Key lookups hash the key's UTF-8 bytes with an FNV-1a style 8- or 16-bit hash,
 * binary search the sorted hash ids and compare names among equal hashes.
 */
using System;
using System.Buffers.Binary;
using OracleInternal.Json.Common;
using System.Collections.Generic;
using System.Text;

namespace OracleInternal.Json.Binary
{
    internal class OsonHeader
    {
        private const int FLAG_REL_OFFSETS = 0x0001;
        private const int NEW_SORTED_HID_FNAME = 0x0002;
        private const int FLAG_HASH_ID_SORT = 0x0004;
        private const int SHARED_FIELD_NAMES_LG = 0x0008;
        private const int FLAG_SCALAR = 0x0010;
        private const int SHARED_FIELD_NAMES_MD = 0x0400;
        private const int FIELD_NAMES_LG = 0x0800;
        private const int TREE_SEGMENT_LG = 0x1000;
        private const int TINY_NODE_COUNT_MD = 0x2000;
        private const int FLAG_HASH_ID_NO_SORT = 0x8000;
        private const int SORTED_FIELD_NAME_MD = 0x0100;
        private const int UPD_FLAG_UPD_FIELDID_2BYTES = 0x0100;
        private const int MINIMUM_VERSION = 1;
        private const int MAXIMUM_VERSION = 4;
        private const int MIN_FIELD_ID = 1;
        private const long FNV_BASIS = 2166136261L;
        private const long FNV_PRIME = 16777619L;

        /// <summary>
        /// UTF-8 bytes for every char up to 0x7FF, which covers all one- and two-byte encodings;
        /// filled once by the static constructor.
        /// </summary>
        private static byte[][] UTF8_MAPPING;

        int version;

        /// <summary>
        /// Header flag bits tested by IsSet; they decide scalar versus tree, the field-id width and
        /// the widths of the size fields.
        /// </summary>
        short flags;

        int uniqueFields;

        int[] hashIdArray;

        string[] fieldNames;

        int fieldHeapSize;

        /// <summary>
        /// Second flag word, read only for version 3 and later, describing the long-key
        /// dictionary's offset width.
        /// </summary>
        short flags2;

        int uniqueFields2;

        int[] hashIdArray2;

        string[] fieldNames2;

        int fieldHeapSize2;

        /// <summary>
        /// Bytes per field id: 4, 2 or 1, chosen from the shared-field-name flags in ReadHeader.
        /// </summary>
        int ubFieldId;

        int treeSegmentSize;

        /// <summary>
        /// Start of the tree segment: set just after the header, then moved past each dictionary
        /// heap as it is read.
        /// </summary>
        internal int treeSegmentOffset;

        int tinyNodeCount;

        internal int updateFlags;

        internal int extendedTreeSegmentOffset;

        /// <summary>
        /// Maps ids read from the update header to forwarding targets; stays null unless bytes
        /// remain after the tree segment.
        /// </summary>
        internal Dictionary<int, int> forwardingAddress;

        static OsonHeader()
        {
            UTF8_MAPPING = new byte[2048][];
            char[] cs = new char[1];
            for (int i = 0; i < UTF8_MAPPING.Length; i++)
            {
                cs[0] = (char)i;
                UTF8_MAPPING[i] = Encoding.UTF8.GetBytes(cs);
            }
        }

        internal OsonHeader(OsonBuffer b, IExceptionFactory f)
        {
            ReadHeader(b, f);
            // For scalars nothing but the tree follows the header, so this position is final;
            // otherwise the dictionary readers move it on.
            treeSegmentOffset = b.Position();
            if (IsScalar())
            {
                return;
            }

            if (uniqueFields > 0)
            {
                ReadDictionary(b);
            }
            if (uniqueFields2 > 0)
            {
                ReadDictionary2(b);
            }

            // Only images with sorted hash ids and the newer sorted field-name layout are decoded;
            // the binary search in GetFieldId needs the hash ids sorted.
            if (!IsSet(FLAG_HASH_ID_SORT) || !IsSet(NEW_SORTED_HID_FNAME))
            {
                throw new NotSupportedException();
            }
            // Bytes beyond the tree segment hold an update header; e.g. a tree at 40 of size 100
            // in a 200-byte buffer means the update header is read from 140.
            int dictLength = this.treeSegmentOffset + this.treeSegmentSize;
            if (dictLength < b.Buffer().Limit() )
            {
                b.Position(dictLength);
                ReadUpdateHeader(b, f);
            }
        }

        internal void ReadHeader(OsonBuffer b, IExceptionFactory f)
        {
            // At least seven bytes are required: four for the magic word with its version byte,
            // two for the flags, and more for the sizes.
            if (b.Buffer().Remaining() <= 6)
            {
                throw OracleJsonExceptions.CORRUPT2.Create(f, b.m_buffer.Remaining());
            }
            int magic = b.GetInt();
            // The top three bytes of the first word must match the fixed signature; the low byte
            // carries the format version, accepted from 1 to 4.
            if ((magic & 0xFFFFFF00L) != 0xFF4A5A00L)
            {
                throw OracleJsonExceptions.CORRUPT.Create(f);
            }
            version = magic & 0xFF;
            if (version < MINIMUM_VERSION || version > MAXIMUM_VERSION)
            {
                throw OracleJsonExceptions.UNSUPPORTED_VERSION.Create(f, version);
            }

            flags = (short)(b.GetUB2());

            // Non-scalar images carry the dictionary count, whose width (4, 2 or 1 bytes) also
            // sets the field-id width, then the heap size, the version 3 fields and the tree size
            // and node count.
            if (!IsSet(FLAG_SCALAR))
            {
                if (IsSet(SHARED_FIELD_NAMES_LG))
                {
                    ubFieldId = 4;
                    uniqueFields = b.GetUB4int();
                }
                else if (IsSet(SHARED_FIELD_NAMES_MD))
                {
                    ubFieldId = 2;
                    // Masking to 16 bits reads the count unsigned, giving 0 to 65535.
                    uniqueFields = (int)b.GetUB2() & 0xFFFF;
                }
                else
                {
                    ubFieldId = 1;
                    uniqueFields = (int)(b.GetUB1()) & 0xFF;
                }
                fieldHeapSize = IsSet(FIELD_NAMES_LG) ? b.GetUB4int() : (int)b.GetUB2();
                if (version >= 3)
                {
                    flags2 = (short)(b.GetUB2());
                    uniqueFields2 = b.GetUB4int();
                    fieldHeapSize2 = b.GetUB4int();
                }
                treeSegmentSize = IsSet(TREE_SEGMENT_LG) ? b.GetUB4int() : (int)b.GetUB2();
                tinyNodeCount = (int)b.GetUB2();
            }
            else
            {
                // Scalars record only the tree segment size.
                treeSegmentSize = IsSet(TREE_SEGMENT_LG) ? b.GetUB4int() : (int)b.GetUB2();
            }
        }

        // Dictionary:
        // Primary Hash ID array [U1]
        // Dictionary value offsets [U2, U4]
        // Dictionary values: [N Bytes]
        private void ReadDictionary(OsonBuffer b)
        {
            int[] fieldSortHelper = new int[uniqueFields];
            hashIdArray = new int[uniqueFields];
            fieldNames = new string[uniqueFields];
            // Small-key hash ids take one byte each, listed in field-id order.
            Ub1(b, hashIdArray);
            if (IsSet(FIELD_NAMES_LG))
            {
                Ub4int(b, fieldSortHelper);
            }
            else
            {
                Ub2(b, fieldSortHelper);
            }
            // Name offsets are relative to the heap start, which begins right after the offset
            // array.
            int srcPos = b.Position();
            this.treeSegmentOffset = b.Position() + this.fieldHeapSize;
            for (int i = 0; i < fieldSortHelper.Length; i++)
            {
                b.Position(fieldSortHelper[i] + srcPos);
                // Each small-key name is stored with a one-byte length prefix ahead of its bytes.
                int temp = b.GetUB1();
                char[] s = b.ReadString(temp, out int help);
                // Only the first help chars of the returned array form the name.
                fieldNames[i] = new string(s, 0, help);
            }
            // Leaves the buffer at the end of the heap so the next reader starts there.
            b.Position(this.treeSegmentOffset);
        }

        private void ReadDictionary2(OsonBuffer b)
        {
            int[] fieldSortHelper = new int[uniqueFields2];
            hashIdArray2 = new int[uniqueFields2];
            fieldNames2 = new string[uniqueFields2];
            // Long-key hash ids are two bytes each; the offsets that follow are 2 bytes when
            // flags2 has SORTED_FIELD_NAME_MD, otherwise 4.
            Ub2(b, hashIdArray2);
            if (IsSet2(SORTED_FIELD_NAME_MD))
            {
                Ub2(b, fieldSortHelper);
            }
            else
            {
                Ub4int(b, fieldSortHelper);
            }
            int srcPos = b.Position();
            // Moves the tree start past this heap as well, which lies after the small-key heap.
            this.treeSegmentOffset = b.Position() + this.fieldHeapSize2;
            for (int i = 0; i < fieldSortHelper.Length; i++)
            {
                b.Position(fieldSortHelper[i] + srcPos);
                // Long-key names carry a two-byte length prefix, read unsigned.
                int temp = (int)b.GetUB2() & 0xFFFF;
                char[] s = b.ReadString(temp, out int help);
                fieldNames2[i] = new string(s, 0, help);
            }
            b.Position(this.treeSegmentOffset);
        }

        internal string GetFieldName(int fid)
        {
            // Ids at or past the small dictionary size index the long-key names; e.g. with 10
            // small fields, fid 12 reads fieldNames2[2].
            if (fid >= uniqueFields)
            {
                return fieldNames2[fid - uniqueFields];
            }
            else
            {
                return fieldNames[fid];
            }
        }

        private void ReadUpdateHeader(OsonBuffer b, IExceptionFactory f)
        {
            // Layout: 2-byte flags, 2-byte forwarding count, three 4-byte words of which only the
            // middle one (extended segment size) is kept, then the forwarding pairs.
            this.updateFlags = (int)(b.GetUB2()) & 0xFFFF;
            int numberForwardingAddress = (int)(b.GetUB2()) & 0xFFFF;
            // partialSegmentStart is redundant of extendedTreeSegmentOffset on server
            b.GetUB4int();
            int extendedTreeSegmentSize = b.GetUB4int();
            // freeSegmentSize is not necessary on server
            b.GetUB4int();
            // The extended segment offset is counted from the end of the five fixed fields, before
            // the forwarding pairs are read.
            this.extendedTreeSegmentOffset = b.Position() + extendedTreeSegmentSize;
            this.forwardingAddress = new Dictionary<int, int>();
            if (IsSetUpd(UPD_FLAG_UPD_FIELDID_2BYTES))
            {
                for (int i = 0; i < numberForwardingAddress; i++)
                {
                    // C# evaluates arguments left to right, so the first value read is the key and
                    // the second the target; a repeated key makes Dictionary.Add throw.
                    this.forwardingAddress.Add((int)b.GetUB2(), (int)b.GetUB2());
                }
            }
            else
            {
                for (int i = 0; i < numberForwardingAddress; i++)
                {
                    this.forwardingAddress.Add(b.GetUB4int(), b.GetUB4int());
                }
            }
        }

        internal bool IsScalar()
        {
            return IsSet(FLAG_SCALAR);
        }

        internal bool IsTinyNodeCount()
        {
            return IsSet(TINY_NODE_COUNT_MD);
        }

        private void Ub1(OsonBuffer s, int[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = (int)(s.GetUB1()) & 0xFF;
            }
        }

        private void Ub2(OsonBuffer s, int[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = (int)(s.GetUB2()) & 0xFFFF;
            }
        }

        private void Ub4int(OsonBuffer s, int[] arr)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = s.GetUB4int();
            }
        }

        internal int GetTreeSegmentOffset()
        {
            return treeSegmentOffset;
        }

        internal int GetFieldHeapSize()
        {
            return fieldHeapSize;
        }

        /// <summary>
        /// Returns only the small-key names; long-key names are reached through GetFieldName.
        /// </summary>
        internal string[] GetFields()
        {
            return fieldNames;
        }

        internal int[] HashIds()
        {
            return hashIdArray;
        }

        private bool IsSet(int f)
        {
            return (flags & f) != 0;
        }

        private bool IsSet2(int f)
        {
            return (flags2 & f) != 0;
        }

        private bool IsSetUpd(int f)
        {
            return (updateFlags & f) != 0;
        }

        internal bool FieldsSorted()
        {
            // Hash ids count as sorted unless the no-sort flag is set.
            return !IsSet(FLAG_HASH_ID_NO_SORT);
        }

        internal bool RelativeOffsets()
        {
            return IsSet(FLAG_REL_OFFSETS);
        }

        internal int GetFieldId(string key)
        {
            // We can easily determine whether the key is in the small dictionary which keys
            // length are less than OsonConstants.MAX_SMALL_KEY_LENGTH
            int len = OsonHeader.Utf8len(key);
            // The dictionary is chosen by UTF-8 byte length; a short key with no small dictionary
            // also passes the long-length test and is searched in the long-key dictionary.
            if (len <= OsonConstants.MAX_SMALL_KEY_LENGTH && uniqueFields > 0)
            {
                return GetFieldId(key, hashIdArray, fieldNames);
            }
            else if (len <= OsonConstants.MAX_BIG_KEY_LENGTH && uniqueFields2 > 0)
            {
                int id2 = GetFieldId(key, hashIdArray2, fieldNames2);
                // Long-key ids continue after the small ones; e.g. 10 small fields and a match at
                // position 0 of the second dictionary give 10 + 1 = 11.
                return id2 < 0 ? -1 : uniqueFields + id2;
            }
            return -1;
        }

        internal int GetFieldId(string key, int[] hashIdArray, string[] fieldNames)
        {
            int target = Ohash(key, null);
            // BinarySearch lands on any entry holding the target hash, not necessarily the first,
            // and returns a negative value when none does.
            int index = Array.BinarySearch(hashIdArray, target);
            if (index < 0)
            {
                return -1;
            }
            // Steps back to the first of a run of equal hashes so every colliding name is checked;
            // e.g. ids [3,7,7,9] with target 7 start the scan at index 1.
            while (index > 0 && hashIdArray[index - 1] == target)
            {
                index--;
            }
            do
            {
                if (fieldNames[index].Equals(key))
                {
                    // Field ids are one-based, so position 0 maps to id 1.
                    return index + MIN_FIELD_ID;
                }
                ++index;
            } while (index < hashIdArray.Length && hashIdArray[index] == target);
            return -1;
        }

        internal static int Ohash(string key, AtomicInt length)
        {
            // FNV-1a over the key's UTF-8 bytes: xor each byte, then multiply by the prime. The
            // long may wrap, but only the low 16 bits are used and those depend only on low bits
            // of each step.
            long hash = FNV_BASIS;
            int keylen = key.Length;
            // utf8Len starts at one byte per char and gains the extra bytes of each wider char.
            int utf8Len = keylen;
            for (int i = 0; i < keylen; i++)
            {
                char srcByte = key[i];
                if (srcByte <= 0x7F)
                {
                    hash = (hash ^ srcByte) * FNV_PRIME;
                }
                else if (srcByte <= 0x7FF)
                {
                    // Chars from 0x80 to 0x7FF encode as two bytes, taken from the precomputed
                    // table instead of calling the encoder.
                    utf8Len = utf8Len + 1;
                    // 2-byte UTF-8
                    byte twoByte1 = UTF8_MAPPING[srcByte][0];
                    byte twoByte2 = UTF8_MAPPING[srcByte][1];
                    hash = (hash ^ (twoByte1 & 0xFF)) * FNV_PRIME;
                    hash = (hash ^ (twoByte2 & 0xFF)) * FNV_PRIME;
                }
                else
                {
                    // Wider chars are encoded on the spot, a surrogate pair as one 4-byte
                    // sequence; i then skips the low surrogate, and the pair adds 4 - 2 = 2 to
                    // utf8Len.
                    string local = key.Substring(i, char.IsSurrogatePair(key, i) ? 2 : 1);
                    i += local.Length - 1;
                    byte[] oosm = Encoding.UTF8.GetBytes(local);
                    utf8Len = utf8Len + oosm.Length - local.Length;
                    hash = HashUtf8(hash, oosm);
                }
            }

            // Small keys keep the low hash byte; longer keys keep the low 16 bits byte-swapped,
            // e.g. low bits 0x1234 become 0x3412.
            int s = (utf8Len <= OsonConstants.MAX_SMALL_KEY_LENGTH) ? (int)(hash & 0xFF) :
                (int)((hash & 0xFF) << 8 | (hash & 0xFF00) >> 8);

            if (length != null)
            {
                length.Value = utf8Len;
            }

            return s;
        }

        internal static int Ohash(byte[] key)
        {
            // Runs the same hash over bytes already in UTF-8 and takes the small or large cut from
            // the byte count, agreeing with the string overload on the same UTF-8 bytes.
            long hash = HashUtf8(FNV_BASIS, key);

            return (key.Length > OsonConstants.MAX_SMALL_KEY_LENGTH) ? (int)((hash & 0xFF) << 8 | (hash & 0xFF00) >> 8) :
                (int)(hash & 0xFF);
        }

        private static int Utf8len(string key)
        {
            int size = 0;
            for (int i = 0; i < key.Length; i++)
            {
                char ch = key[i];

                if (ch <= 0x7F)
                {
                    size++;
                }
                else if (ch <= 0x07FF)
                {
                    size += 2;
                }
                else
                {
                    // Any char above 0x7FF, surrogates included, hands the whole string to the
                    // encoder instead of counting on.
                    return Encoding.UTF8.GetBytes(key).Length;
                }
            }
            return size;
        }

        private static  long HashUtf8(long hash, byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                hash = (hash ^ (bytes[i] & 0xFF)) * FNV_PRIME;
            }
            return hash;
        }

        internal static int Ub1hash(string key)
        {
            long hash = FNV_BASIS;
            for (int i = 0; i < key.Length; i++)
            {
                // Get the character
                char c = key[i];
                if (c < 0x80)
                {
                    // Same FNV-1a steps as Ohash over UTF-8 bytes, with the table serving chars
                    // below 0x100 and the encoder the rest.
                    hash = (hash ^ UTF8_MAPPING[c][0]) * FNV_PRIME;
                }
                else if (c < 0x100)
                {
                    hash = (hash ^ UTF8_MAPPING[c][0]) * FNV_PRIME;
                    hash = (hash ^ UTF8_MAPPING[c][1]) * FNV_PRIME;
                }
                else
                {
                    string local = key.Substring(i, char.IsSurrogatePair(key, i) ? 2 : 1);
                    i += local.Length - 1;
                    byte[] oosm = Encoding.UTF8.GetBytes(local);
                    for (int j = 0; j < oosm.Length; j++)
                    {
                        hash = (hash ^ oosm[j]) * FNV_PRIME;
                    }
                }
            }
            // Byte-swaps the low 32 bits; bits 24 to 31 of the result are the original low hash
            // byte, e.g. 0xAABBCCDD becomes 0xDDCCBBAA and 0xDD is returned.
            long result = hash << 24 & 0xFF000000L | hash << 8 & 0xFF0000L | hash >> 8 & 0xFF00L | hash >> 24 & 0xFFL;

            return (int)(result >> 24 & 0xFF);
        }

        internal int NumFieldIdBytes()
        {
            return ubFieldId;
        }
    }
}
