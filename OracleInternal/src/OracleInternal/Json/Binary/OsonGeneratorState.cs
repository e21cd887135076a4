/*
 * Builds a binary JSON image in memory from a sequence of write calls and emits it when Close
 * runs. Each Write* call appends one op to parallel per-op arrays in document pre-order: opcode,
 * depth, next-sibling link, field id, child count or value length, and a start offset into a
 * shared value heap. WriteKey registers the member name in 256 hash buckets before the value's op
 * is added. m_opStack tracks open containers so that AddOp can raise the parent's child count.
 * Optional sharing marks repeated values by storing a negated op index in m_numChildren, so only
 * one copy is written. Close lays out the key heap, computes node offsets, then writes the header,
 * name dictionaries and tree segment through a buffered big-endian writer; Reset readies a pooled
 * instance for the next document.
 */
using OracleInternal.Json.Binary;
using OracleInternal.Json.Sql;
using OracleInternal.Json.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace OracleInternal.Json.Binary
{
  /// <summary>
  /// Holds all state for one document at a time. Instances are reused through Reset, and the arrays
  /// keep their grown size from one document to the next.
  /// </summary>
  internal sealed class OsonGeneratorState
  {
    /// <summary>
    /// Wraps the stream in a BinaryWriter, which Close later closes. Sharing indices, header flags
    /// and option switches are set by Reset, not here.
    /// </summary>
    internal OsonGeneratorState(OsonGeneratorStatePool pool,
      Stream outStream)
    {
      m_pool = pool;
      m_outWriter = new BinaryWriter(outStream);
      m_ctx.SetExceptionFactory(GetExceptionFactory());
    }

    /// <summary>
    /// Byte-wise equality that WriteNumber uses to recognise the precomputed encodings of one and
    /// zero. Arrays of different length are reported unequal without scanning.
    /// </summary>
    internal bool IsEqualArrays(byte[] a1, byte[] a2)
    {
      if (a1.Length != a2.Length) return false;
      for (int i = 0; i < a1.Length; ++i)
      {
        if (a1[i] != a2[i]) return false;
      }
      return true;
    }

    /// <summary>
    /// Encodes raw number bytes by length. For up to 8 bytes the opcode carries the length minus
    /// one in its low bits, so a 3-byte value gets (2 | MASK_ORANUM_16). Lengths of 9 to 255 bytes
    /// use ORA_NUM, whose tree node stores a one-byte length. With simple value sharing on, every
    /// one or zero after the first becomes a duplicate of that first op.
    /// </summary>
    internal void WriteNumber(byte[] bytes)
    {
      if (bytes.Length <= 8)
      {
        int op = (bytes.Length - 1) | OsonConstants.MASK_ORANUM_16;
        // The NoPostOp variant lets the one/zero bookkeeping run before PostOp. PostOp(false) then
        // keeps these constants from being recorded as a key's last-seen value.
        if (m_simpleValueSharing)
        {
          if (IsEqualArrays(ONE, bytes))
          {
            // The op is added first, so m_numOps - 1 is its index. The first one seen is
            // remembered; later ones point back to it, which also raises the sharing header flag.
            AddOpAndValueNoPostOp(op, bytes);
            if (m_opOne == -1)
              m_opOne = m_numOps - 1;
            else
            {
              m_headerFlags |= OsonConstants.SIMPLE_VALUE_SHARING_MASK;
              MarkDuplicate(m_numOps - 1, m_opOne);
            }
            PostOp(false);
            return;
          }
          else if (IsEqualArrays(ZERO, bytes))
          {
            AddOpAndValueNoPostOp(op, bytes);
            if (m_opZero == -1)
              m_opZero = m_numOps - 1;
            else
            {
              m_headerFlags |= OsonConstants.SIMPLE_VALUE_SHARING_MASK;
              MarkDuplicate(m_numOps - 1, m_opZero);
            }
            PostOp(false);
            return;
          }
        }
        AddOpAndValue(op, bytes);
      }
      else if (bytes.Length < 256)
      {
        AddOpAndValue(OsonConstants.ORA_NUM, bytes);
      }
    }

    /// <summary>
    /// Opens a container by pushing its op index so that AddOp counts children into it. The stack
    /// doubles when full. The previous-sibling link is cleared so that the first child is not
    /// chained after the container itself.
    /// </summary>
    internal void Push(int opIndex)
    {
      if (m_ctx.m_depth >= m_opStack.Length)
      {
        int newLen = m_opStack.Length;
        Array.Resize(ref m_opStack, newLen * 2);
      }
      m_opStack[m_depth] = opIndex;
      ++m_depth;
      m_previousSiblingIdx = -1;
    }

    /// <summary>
    /// Appends an op at the current depth. Siblings form a singly linked list through
    /// m_nextSiblings: the prior node at this level gets its link set to the new index, and the new
    /// node ends the list with -1. The enclosing container's child count rises by one. Callers set
    /// the new op's m_numChildren either before this call (at m_numOps) or after it (at m_numOps -
    /// 1).
    /// </summary>
    internal void AddOp(int op)
    {
      int newOpIndex = m_numOps++;
      m_ops[newOpIndex] = unchecked((byte)op);
      m_depths[newOpIndex] = m_depth;
      if (m_previousSiblingIdx != -1)
        m_nextSiblings[m_previousSiblingIdx] = newOpIndex;
      m_nextSiblings[newOpIndex] = -1;
      if (m_depth > 0)
        m_numChildren[m_opStack[m_depth - 1]]++;    // increment child count
      m_previousSiblingIdx = newOpIndex;
    }

    /// <summary>
    /// Doubles every per-op array together so their indices stay aligned. m_offsets is left out
    /// because ComputeOffsets sizes it to m_numOps during Close.
    /// </summary>
    internal void ExpandOp()
    {
      int newLength = m_ops.Length * 2;

      Array.Resize(ref m_ops, newLength);
      Array.Resize(ref m_nextSiblings, newLength);
      Array.Resize(ref m_fieldIDs, newLength);
      Array.Resize(ref m_depths, newLength);
      Array.Resize(ref m_numChildren, newLength);
      Array.Resize(ref m_valueIndex, newLength);
    }

    /// <summary>
    /// Must precede AddOp for each value. It makes room for index m_numOps and zeroes that slot's
    /// child count, since pooled arrays keep values from earlier documents.
    /// </summary>
    internal void PreOp()
    {
      if (m_numOps >= m_ops.Length)
        ExpandOp();
      this.m_numChildren[m_numOps] = 0;
    }

    /// <summary>
    /// Finishes a value. With last-value sharing on, if WriteKey set both bucket coordinates, the
    /// new op is recorded as that key's last-seen value. This happens only when the caller passes
    /// shareable and the op is not itself a duplicate (negative m_numChildren). The coordinates and
    /// m_opLastValue are then cleared, so the next value compares against nothing until another key
    /// is written.
    /// </summary>
    internal void PostOp(bool shareable)
    {
      if (m_lastValueSharing)
      {
        if (m_keyI != -1 && m_keyJ != -1)
        {
          // Creates or widens this bucket's row so that slot m_keyJ exists, even if the bucket
          // grew after the row was made.
          InitKeysLastSeenValue(m_keyI);
          int finalop = m_numOps - 1;
          bool childCheck = m_numChildren[finalop] >= 0;
          if (childCheck && shareable)
          {
            this.m_keysLastSeenValue[m_keyI][m_keyJ] = finalop;
          }
          m_keyI = m_keyJ = -1;
        }
      }
      this.m_opLastValue = -1;
    }

    /// <summary>
    /// Appends a value to the heap after making room for it. AddValueNoCheck records the start
    /// offset under the op index that is about to be created, so PreOp must already have run and
    /// AddOp must follow.
    /// </summary>
    internal void AddValue(byte[] bytes)
    {
      ExpandValueHeap(bytes.Length);
      AddValueNoCheck(bytes);
    }

    internal void AddValueNoCheck(byte[] bytes)
    {
      m_valueIndex[m_numOps] = m_valueHeapSize;
      Array.Copy(bytes, 0, m_valueHeap, m_valueHeapSize, bytes.Length);
      m_valueHeapSize += bytes.Length;
    }

    /// <summary>
    /// Compares len bytes from two start positions. It is used to test a new value against the
    /// previous value written for the same key.
    /// </summary>
    internal bool Equals(byte[] a1, int a1Start, byte[] a2, int a2Start, int len)
    {
      for (int i = 0; i < len; ++i)
      {
        if (a1[a1Start] != a2[a2Start])
        {
          return false;
        }
        ++a1Start;
        ++a2Start;
      }
      return true;
    }

    /// <summary>
    /// Ensures that len more bytes fit. When growing, the new capacity is twice the required total:
    /// a 1024-byte heap holding 1000 bytes and asked for 100 more grows to 2200. The doubled size
    /// is computed in long, so reaching Int32.MaxValue raises IMAGE_TOO_BIG rather than
    /// overflowing. A non-positive int sum raises the same error.
    /// </summary>
    internal void ExpandValueHeap(int len)
    {
      if (len + m_valueHeapSize <= 0)
      {
        throw OracleJsonExceptions.IMAGE_TOO_BIG.Create(GetExceptionFactory());
      }
      if (len + m_valueHeapSize >= m_valueHeap.Length)
      {
        if ((((long)len + (long)m_valueHeapSize) * 2) >= Int32.MaxValue)
        {
          throw OracleJsonExceptions.IMAGE_TOO_BIG.Create(GetExceptionFactory());
        }

        int newLen = (len + m_valueHeapSize) * 2;
        Array.Resize(ref m_valueHeap, newLen);
      }
    }

    /// <summary>
    /// Serialises every distinct small key into m_keyHeap as a one-byte length followed by its
    /// UTF-8 bytes, and records each start in m_keyHeapOffsets by field index. SortBucket and
    /// Memcmp read these entries, and WriteNameDictionary emits the heap as is. Keys longer than
    /// MAX_SMALL_KEY_LENGTH are kept in bigKeys by WriteKey and never appear here.
    /// </summary>
    internal void InitializeKeyHeap()
    {
      if (m_keyHeap == null)
        m_keyHeap = new byte[m_distinctKeysSize * 5 * 3];
      if (m_keyHeapOffsets == null || m_keyHeapOffsets.Length < m_distinctKeysSize)
        m_keyHeapOffsets = new int[m_distinctKeysSize];
      m_keyHeapSize = 0;
      for (int i = 0; i < m_distinctKeysSize; ++i)
      {
        m_keyHeapOffsets[i] = m_keyHeapSize;
        string k = m_distinctKeys[i];
        // Worst case of four UTF-8 bytes per char plus the length byte, so WriteString cannot run
        // past the array.
        int bytesneeded = 1                // Length prefix
                           + (k.Length * 4)             // MAX_CHAR_BYTES
                           ;
        if (bytesneeded + m_keyHeapSize >= m_keyHeap.Length)
        {
          // Grows to twice the current length plus this key's need: a 30-byte heap and a key
          // needing 41 bytes give 142.
          Array.Resize(ref m_keyHeap, (m_keyHeap.Length + bytesneeded) * 2);
        }
        // The string bytes start one past the length slot; the length byte is filled in
        // afterwards, once the encoded size is known.
        int newpos = WriteString(k, m_keyHeap, m_keyHeapSize + 1);
        int strlen = newpos - m_keyHeapSize - 1;
        m_keyHeap[m_keyHeapSize] = unchecked((byte)strlen);
        m_keyHeapSize = newpos;
      }
    }

    public IExceptionFactory GetExceptionFactory()
    {
      return OracleJsonExceptions.ORACLE_FACTORY;
    }

    internal int WriteString(string value, byte[] destination, int destinationPos)
    {
      int newpos = destinationPos;

      int valueLength = value.Length;
      for (int i = 0; i < valueLength; i++)
      {
        char c = value[i];
        if (c >= 0x7f)
          return SlowWriteString(value, destination, destinationPos);
        destination[newpos++] = unchecked((byte)c);
      }
      return newpos;
    }

    /// <summary>
    /// Copies len bytes that are already encoded, without checking them, and returns the end
    /// position.
    /// </summary>
    internal int WriteUTF8String(byte[] source, int sourceOffset, int len, byte[] destination, int destinationPos)
    {
      int newpos = destinationPos;
      for (int i = 0; i < len; ++i)
      {
        destination[newpos++] = source[sourceOffset++];
      }
      return newpos;
    }

    /// <summary>
    /// Allocates the full UTF-8 encoding and copies it in. Capacity is left to the caller, as with
    /// the fast path.
    /// </summary>
    internal int SlowWriteString(string value, byte[] destination, int destinationPos)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(value);
      for (int i = 0; i < bytes.Length; ++i)
        destination[destinationPos++] = bytes[i];
      return destinationPos;
    }

    /// <summary>
    /// Writes the fixed header. The first 4-byte value differs depending on whether big keys exist.
    /// Flags are built from sizes gathered earlier, so InitializeKeyHeap and ComputeOffsets must
    /// run first. The key count picks a 1, 2 or 4-byte count field, and the key heap size picks a 2
    /// or 4-byte size field. The tree segment size sets the width used for every node offset.
    /// </summary>
    internal void WriteHeader()
    {
      if (bigKeys == null)
        this.WriteUInt(0xFF4A5A01u);
      else
        this.WriteUInt(0xFF4A5A03u);

      if (m_distinctKeysSize >= OsonConstants.UINT16_MAX)
        m_headerFlags |= OsonConstants.LARGE_NUM_KEY_NAMES_MASK;
      else if (m_distinctKeysSize >= OsonConstants.BYTE_MAX)
        m_headerFlags |= OsonConstants.MEDIUM_NUM_KEY_NAMES_MASK;
      // Any non-zero key count also sets the small flag, alongside the medium or large flag when
      // one of those applies.
      if (m_distinctKeysSize > 0)
        m_headerFlags |= OsonConstants.SMALL_NUM_KEY_NAMES_MASK;
      if (m_keyHeapSize >= OsonConstants.UINT16_MAX)
        m_headerFlags |= OsonConstants.LARGE_KEY_NAMES_LENGTH_MASK;
      if (m_treeSegmentSize > OsonConstants.UINT16_MAX)
        m_headerFlags |= OsonConstants.LARGE_TREE_SEGMENT_SIZE_MASK;
      if (m_relativeOffsets)
        m_headerFlags |= OsonConstants.RELATIVE_OFFSETS_MASK;
      // simple case of single primitive is not sharable
      if (m_numOps == 1 && !IsObject(m_ops[0]) && !IsArray(m_ops[0]))
      {
        // A lone scalar document writes only its flags and the tree size. The tiny-node flag is
        // cleared and a not-shareable flag is set; no key count, key heap size or tiny count
        // follow.
        int flagsAdjusted = m_headerFlags;
        flagsAdjusted &= ~OsonConstants.TINY_NODES_COUNT_INCLUDED_MASK;
        flagsAdjusted |= OsonConstants.FLAGS5_FOR_NOT_SHAREABLE;
        this.WriteShort(flagsAdjusted);
        WriteTreeSegmentSize();
        return;
      }
      // General case: the flags, then the key count in the width the flags announce, then the key
      // heap size.
      this.WriteShort(m_headerFlags);
      if (m_distinctKeysSize >= OsonConstants.UINT16_MAX)
        this.WriteInt(m_distinctKeysSize);
      else if (m_distinctKeysSize >= OsonConstants.BYTE_MAX)
        this.WriteShort(m_distinctKeysSize);
      else
        this.WriteByte(m_distinctKeysSize);

      if (m_keyHeapSize >= OsonConstants.UINT16_MAX)
        this.WriteInt(m_keyHeapSize);
      else
        this.WriteShort(m_keyHeapSize);

      // Big-key section. Its heap size is the sum of the key byte lengths plus a 2-byte length
      // prefix per key, matching what WriteNameDictionary2 writes; keys of 300 and 400 bytes give
      // 704. A 2-byte marker then records whether that heap's offsets are 2 or 4 bytes wide. The
      // key count and heap size follow as 4-byte ints.
      if (bigKeys != null)
      {
        for (int kIndex = 0; kIndex < bigKeys.Count; kIndex++)
        {
          bigKeysHeapSize += bigKeys.ElementAt(kIndex).Key.key.Length;
        }

        bigKeysHeapSize += ((bigKeys.Count) * 2);

        if (bigKeysHeapSize < OsonConstants.UINT16_MAX)
        {
          WriteShort(256);
        }
        else
        {
          WriteShort(0);
        }

        WriteInt(bigKeys.Count);
        WriteInt(bigKeysHeapSize);
      }

      WriteTreeSegmentSize();

      // In this path the tiny-node count slot is present either way; it holds zero when the flag
      // is off.
      if ((m_headerFlags & OsonConstants.TINY_NODES_COUNT_INCLUDED_MASK)
              == OsonConstants.TINY_NODES_COUNT_INCLUDED_MASK)
      {
        this.WriteShort(m_tinyNodeCount);
      }
      else
      {
        this.WriteShort(0);
      }
    }

    /// <summary>
    /// The width must agree with the LARGE_TREE_SEGMENT_SIZE flag in WriteHeader, which uses the
    /// same comparison.
    /// </summary>
    internal void WriteTreeSegmentSize()
    {
      if (m_treeSegmentSize > OsonConstants.UINT16_MAX)
        this.WriteInt(m_treeSegmentSize);
      else
        this.WriteShort(m_treeSegmentSize);
    }

    /// <summary>
    /// Orders the small keys by hash, then by length, then by bytes. It writes one hash byte per
    /// key, then each key's heap offset (2 or 4 bytes, by key heap size), then the key heap itself.
    /// Along the way it fills m_fidMap, which maps field index to dictionary position for
    /// PackOffsets, and it empties the hash buckets.
    /// </summary>
    internal void WriteNameDictionary()
    {
      // Sized for small plus big keys; the big-key slots are filled by WriteNameDictionary2.
      if (m_fidMap == null || m_fidMap.Length < m_distinctKeysSize + (bigKeys == null ? 0 : bigKeys.Count))
      {
        m_fidMap = new int[m_distinctKeysSize + (bigKeys == null ? 0 : bigKeys.Count)];
      }
      InitTemporaryIntArray(m_distinctKeysSize);
      // Below SEEN_HASH_THRESHOLD distinct buckets, every used bucket is listed in m_seenHash, so
      // sorting that list gives ascending hash order. Once the threshold is reached, WriteKey
      // stops recording, so all 256 buckets are scanned in index order instead, which yields the
      // same order.
      if (m_seenHashSize < SEEN_HASH_THRESHOLD)
      {
        Array.Sort(m_seenHash, 0, m_seenHashSize);
        int offIdx = 0;
        for (int seenIdx = 0; seenIdx < m_seenHashSize; ++seenIdx)
        {
          int i1 = m_seenHash[seenIdx];
          offIdx = ProcessBucket(offIdx, i1);
        }
      }
      else
      {
        int offIdx = 0;
        for (int i1 = 0; i1 < m_keys.Length; ++i1)
        {
          if (m_keys[i1] != null)
            offIdx = ProcessBucket(offIdx, i1);
        }
      }
      // ProcessBucket zeroed every used slot, so Reset can skip its own sweep of the buckets.
      m_keysNeedReset = false;

      if (m_keyHeapSize >= OsonConstants.UINT16_MAX)
        WriteUb4Array(m_temporaryIntArray, m_distinctKeysSize);
      else
        writeUb2Array(m_temporaryIntArray, m_distinctKeysSize);
      this.Write(m_keyHeap, 0, m_keyHeapSize);
    }

    /// <summary>
    /// Handles one bucket. It sorts the keys, then for each filled slot writes the hash byte,
    /// clears the slot and its last-seen entry, and records the key's dictionary position in
    /// m_fidMap and its heap offset at that position. It returns the next free position. Example: a
    /// bucket holding field indexes 2 and 0 in sorted order, with offIdx 3, gives m_fidMap[2]=3 and
    /// m_fidMap[0]=4, and returns 5.
    /// </summary>
    internal int ProcessBucket(int offIdx, int hash)
    {
      int[] bucket = m_keys[hash];
      int[] lastValueBucket = m_lastValueSharing ? m_keysLastSeenValue[hash] : null;
      SortBucket(bucket);
      for (int j = 0; j < bucket.Length; ++j)
      {
        // Slots store field index + 1, so a zero marks the end of the filled part of a bucket.
        int fieldIndex = bucket[j] - 1;
        if (fieldIndex == -1)
          break;

        WriteByte(hash);
        bucket[j] = 0;
        if (m_lastValueSharing)
          lastValueBucket[j] = 0;
        m_fidMap[fieldIndex] = offIdx;
        m_temporaryIntArray[offIdx++] = m_keyHeapOffsets[fieldIndex];
      }
      return offIdx;
    }
    /// <summary>
    /// Exchange sort over the filled prefix of a bucket. Shorter keys come first, and keys of equal
    /// length are ordered by unsigned bytes, so the dictionary order does not depend on the order
    /// in which keys were inserted.
    /// </summary>
    internal void SortBucket(int[] bucket)
    {
      for (int j = 0; j < bucket.Length && bucket[j] != 0; ++j)
      {
        // keys with same hash - sort by key
        for (int k = j + 1; k < bucket.Length && bucket[k] != 0; ++k)
        {
          int o1 = m_keyHeapOffsets[bucket[j] - 1];
          int o2 = m_keyHeapOffsets[bucket[k] - 1];
          int l1 = m_keyHeap[o1] & 0xFF;
          int l2 = m_keyHeap[o2] & 0xFF;
          if (l2 < l1
            || (l2 == l1
            && this.Memcmp(o2 + 1, o1 + 1, l1) < 0))
          {
            int t = bucket[j];
            bucket[j] = bucket[k];
            bucket[k] = t;
          }
        }
      }
    }

    /// <summary>
    /// Compares two key-heap ranges as unsigned bytes and returns the first difference; for
    /// example, b against a gives 1. It returns zero when the ranges are equal for length bytes.
    /// </summary>
    internal int Memcmp(int i, int j, int length)
    {
      for (int k = 0; k < length; ++k)
      {
        int delta = (m_keyHeap[i + k] & 0xFF) - (m_keyHeap[j + k] & 0xFF);
        if (delta != 0)
          return delta;
      }
      return 0;
    }

    /// <summary>
    /// Writes the big-key dictionary, which exists only when bigKeys is set. Iterating the
    /// SortedDictionary in key order, each key gets a dictionary position after all the small keys,
    /// stored in m_fidMap at the index PackOffsets derives from negative field ids. It then writes
    /// each key's hash as 2 bytes, then each key's start in the big-key heap (width chosen by the
    /// same test as WriteHeader), then each key as a 2-byte length plus its bytes.
    /// </summary>
    internal void WriteNameDictionary2()
    {
      int bigKeysPos = 0;
      for (int i = 0; i < bigKeys.Count; i++)
      {
        // Example: with 3 small keys, big key number 2 (field id -2) in first sorted place sets
        // m_fidMap[4] to 3.
        m_fidMap[m_distinctKeysSize + bigKeys.ElementAt(i).Value - 1] = m_distinctKeysSize + bigKeysPos++;
        WriteShort(bigKeys.ElementAt(i).Key.hash);
      }
      var count = 0;

      for (int k = 0; k < bigKeys.Count; k++)
      {
        if (bigKeysHeapSize < OsonConstants.UINT16_MAX)
        {
          WriteShort(count);
        }
        else
        {
          WriteInt(count);
        }
        // Each entry spans its 2-byte length prefix plus the key bytes, so keys of 300 and 400
        // bytes start at 0 and 302.
        count = count + 2 + bigKeys.ElementAt(k).Key.key.Length;
      }
      for (int lIndex = 0; lIndex < bigKeys.Count; lIndex++)
      {
        WriteShort(bigKeys.ElementAt(lIndex).Key.key.Length);
        Write(bigKeys.ElementAt(lIndex).Key.key, 0, bigKeys.ElementAt(lIndex).Key.key.Length);
      }
    }

    /// <summary>
    /// Emits every non-duplicate op in array order. Offsets from ComputeOffsets assume exactly the
    /// sizes SizeOfOp returned, so each branch here must write that many bytes. Containers write
    /// the opcode, counts and child offsets; scalars write the opcode and their heap bytes.
    /// Duplicates write nothing, because their parents already point at the original's offset.
    /// </summary>
    internal void writeTreeNodeSegment()
    {
      for (int i = 0; i < m_numOps; ++i)
      {
        int op = m_ops[i];
        if (!IsShared(i))
        {
          if (IsArray(op))
          {
            // array segment: - type, numChildren and childrenArray
            int fixedOffset = m_offsets[i];
            int childCt = m_numChildren[i];
            WriteByte(FlagObjectOrArray(op, childCt));
            if (childCt < OsonConstants.BYTE_MAX)
              WriteByte(childCt);
            else if (childCt < OsonConstants.UINT16_MAX)
              WriteShort(childCt);
            else
              WriteInt(childCt);
            InitTemporaryIntArray(childCt);
            // Children are reached from the op right after the array, its first child in
            // pre-order, by following the sibling links.
            int cidx = i + 1;
            for (int j = 0; j < childCt; ++j)
            {
              m_temporaryIntArray[j] = m_offsets[cidx];
              cidx = m_nextSiblings[cidx];
            }
            WriteChildOffsets(childCt, m_temporaryIntArray, fixedOffset);
          }
          else if (IsObject(op))
          {
            // domonjosegment - type, numChildren, offset to fieldId array, childrenArray
            int fixedOffset = m_offsets[i];
            int childCt = m_numChildren[i];
            WriteByte(FlagObject(op, childCt));
            InitTemporaryLongArray(childCt);
            // This object has the same field ids as the first object of its array, so it writes
            // that object's offset instead of its own id list. TryFieldIdSharing left that
            // object's op index in this object's first child's field-id slot. It is read out here
            // and replaced with the other object's first-child field id, which is equal, so that
            // PackOffsets sees real ids.
            if (this.SharesFields(op))
            {
              int primaryIndex = FirstChild(i);
              int offsetToFieldIdsSegment = m_fieldIDs[primaryIndex];
              int offsetPointer = m_offsets[offsetToFieldIdsSegment];
              m_fieldIDs[primaryIndex] = m_fieldIDs[FirstChild(offsetToFieldIdsSegment)];
              // end secondary write
              if (m_treeSegmentSize < OsonConstants.UINT16_MAX)
                WriteShort(offsetPointer);
              else
                WriteInt(offsetPointer);
              PackOffsets(i, childCt, this.m_temporaryLongArray);
              // Children are sorted by field id only above ISORT_THRESHOLD. Smaller objects keep
              // insertion order, and FlagObject marks them with SMALL_TYPE_OBJECT_MASK.
              if (childCt > OsonConstants.ISORT_THRESHOLD)
                Array.Sort(this.m_temporaryLongArray, 0, childCt);
              WriteChildOffsets(childCt, m_temporaryLongArray, fixedOffset);
            }
            else
            {
              PackOffsets(i, childCt, this.m_temporaryLongArray);
              if (childCt > OsonConstants.ISORT_THRESHOLD)
                Array.Sort(this.m_temporaryLongArray, 0, childCt);

              if (childCt < OsonConstants.BYTE_MAX)
                WriteByte(childCt);
              else if (childCt < OsonConstants.UINT16_MAX)
                WriteShort(childCt);
              else
                WriteInt(childCt);
              // now write field ids[]; could be 1,2, 4 byte each
              if (m_distinctKeysSize >= OsonConstants.UINT16_MAX)
              {
                // Field ids are the high 32 bits of each packed entry, which are one-based
                // dictionary positions, written in the width SizeOfOp assumed.
                for (int j = 0; j < childCt; ++j)
                  this.WriteInt((int)(m_temporaryLongArray[j] >> 32));
              }
              else if (m_distinctKeysSize >= OsonConstants.BYTE_MAX)
              {
                for (int j = 0; j < childCt; ++j)
                  this.WriteShort((int)(m_temporaryLongArray[j] >> 32));
              }
              else
              {
                for (int j = 0; j < childCt; ++j)
                  this.WriteByte((int)(m_temporaryLongArray[j] >> 32));
              }
              WriteChildOffsets(childCt, this.m_temporaryLongArray, fixedOffset);
            }
          }
          else if (op <= 0x1F)
          {
            // Opcodes up to 0x1F are short strings whose opcode equals their byte length (see
            // WriteStringOp), so the opcode also serves as the copy length.
            this.WriteOpAndData(op, this.m_valueHeap, m_valueIndex[i], op);
          }
          else if (OsonConstants.IsSB4(op) || OsonConstants.IsSB8(op) || OsonConstants.IsOraNum16(op)
            || OsonConstants.IsDec_16(op))
          {
            // These numeric forms carry their length inside the opcode; the number of bytes to
            // copy comes from m_numChildren.
            WriteByte(op);
            Write(m_valueHeap, m_valueIndex[i], m_numChildren[i]);
          }
          else switch (op)
            {
              case OsonConstants.TRUE:
                WriteByte(op);
                break;
              case OsonConstants.FALSE:
                WriteByte(op);
                break;
              case OsonConstants.NULL:
                WriteByte(op);
                break;
              case OsonConstants.STRING1:
              case OsonConstants.ORA_NUM:
              case OsonConstants.DEC_STRING:
                WriteByte(op);
                // STRING1, ORA_NUM and DEC_STRING share one layout: opcode, a 1-byte length, then
                // the bytes.
                int valLen = m_numChildren[i];
                WriteByte(valLen);
                Write(m_valueHeap, m_valueIndex[i], valLen);
                break;
              case OsonConstants.STRING2:
                WriteByte(op);
                valLen = m_numChildren[i];
                WriteShort(valLen);
                Write(m_valueHeap, m_valueIndex[i], valLen);
                break;
              case OsonConstants.STRING4:
                WriteByte(op);
                valLen = m_numChildren[i];
                WriteInt(valLen);
                Write(m_valueHeap, m_valueIndex[i], valLen);
                break;
              case OsonConstants.BINARY_DOUBLE:
                WriteByte(op);
                Write(m_valueHeap, m_valueIndex[i], 8);
                break;
              case OsonConstants.BINARY_FLOAT:
                WriteByte(op);
                Write(m_valueHeap, m_valueIndex[i], 4);
                break;
              case OsonConstants.IDTYPE:
                WriteByte(op);
                valLen = m_numChildren[i];
                WriteByte(valLen);
                Write(m_valueHeap, m_valueIndex[i], valLen);
                break;
              case OsonConstants.BINARY2:
                WriteByte(op);
                valLen = m_numChildren[i];
                WriteShort(valLen);
                Write(m_valueHeap, m_valueIndex[i], valLen);
                break;
              case OsonConstants.BINARY4:
                WriteByte(op);
                valLen = m_numChildren[i];
                WriteInt(valLen);
                Write(m_valueHeap, m_valueIndex[i], valLen);
                break;
              case OsonConstants.TIMESTAMP:
                WriteByte(op);
                Write(this.m_valueHeap, this.m_valueIndex[i], OsonPrimitiveConversions.SIZE_TIMESTAMP);
                break;
              case OsonConstants.TIMESTAMP_FRACLESS:
                WriteByte(op);
                Write(this.m_valueHeap, this.m_valueIndex[i], OsonPrimitiveConversions.SIZE_TIMESTAMP_NOFRAC);
                break;
              case OsonConstants.DATE:
                WriteByte(op);
                Write(this.m_valueHeap, this.m_valueIndex[i], OsonPrimitiveConversions.SIZE_DATE);
                break;
              case OsonConstants.INTERVAL_DS:
                WriteByte(op);
                Write(this.m_valueHeap, this.m_valueIndex[i], OsonPrimitiveConversions.SIZE_INTERVALDS);
                break;
              case OsonConstants.INTERVAL_YM:
                WriteByte(op);
                Write(this.m_valueHeap, this.m_valueIndex[i], OsonPrimitiveConversions.SIZE_INTERVALYM);
                break;
              case OsonConstants.NUM_STRING:
                valLen = m_numChildren[i];
                // An empty numeric string writes nothing, matching the zero size that SizeOfOp
                // gives it.
                if (valLen != 0)
                {
                  WriteByte(op);
                  WriteByte(valLen);
                  Write(m_valueHeap, m_valueIndex[i], valLen);
                }
                break;
              default:
                throw new NotSupportedException(op.ToString());
            }
        }
        // else ignore - handled via m_numChildren[]
      }
    }

    /// <summary>
    /// Builds one long per object member. The high 32 bits hold its one-based dictionary position
    /// via m_fidMap, and the low 32 bits hold its node offset, so sorting the longs orders the
    /// members by field id. Negative field ids are big keys: with 3 small keys, -2 reads
    /// m_fidMap[4]. A member at dictionary position 0 with offset 40 packs to (1 &lt;&lt; 32) | 40.
    /// </summary>
    internal void PackOffsets(int index, int childCt, long[] packedArray)
    {
      int cIndex = index + 1;

      for (int i = 0; i < childCt; ++i)
      {
        int fid = m_fieldIDs[cIndex];
        if (fid < 0)
          fid = m_distinctKeysSize + Math.Abs(fid) - 1;
        int fidPosInMap = m_fidMap[fid];
        fidPosInMap++;
        packedArray[i] = ((long)(fidPosInMap) << 32) | m_offsets[cIndex];
        cIndex = m_nextSiblings[cIndex];
      }
    }

    /// <summary>
    /// Set by TryFieldIdSharing on objects that reuse a sibling's field-id list.
    /// </summary>
    internal bool SharesFields(int op)
    {
      return (op & OsonConstants.OBJ_WITH_FIELDIDS_TO_SIBLING_MASK) == OsonConstants.OBJ_WITH_FIELDIDS_TO_SIBLING_MASK;
    }

    /// <summary>
    /// Set on the object whose field ids other objects reuse; CountTiny consults it.
    /// </summary>
    internal bool IsReferredTo(int op)
    {
      return (op & OsonConstants.OP_HAS_INBOUNDREF) == OsonConstants.OP_HAS_INBOUNDREF;
    }

    /// <summary>
    /// Called from ComputeOffsets for an object that is the first child of an array. Each later
    /// sibling object with the same field ids in the same order is flagged to reuse them, and the
    /// first object is flagged as referenced. The sibling's first-child field-id slot temporarily
    /// holds the first object's op index for writeTreeNodeSegment. Siblings come later in op order,
    /// so their sizes are computed after they are flagged and get the shorter shared layout.
    /// </summary>
    internal void TryFieldIdSharing(int primaryIndex)
    {
      int cand = m_nextSiblings[primaryIndex];
      while (cand != -1)
      {
        if (SameFieldIds(primaryIndex, cand))
        {
          m_ops[cand] |= OsonConstants.OBJ_WITH_FIELDIDS_TO_SIBLING_MASK;
          m_ops[primaryIndex] |= OsonConstants.OP_HAS_INBOUNDREF;
          int firstChild = FirstChild(cand);
          m_fieldIDs[firstChild] = primaryIndex;
        }
        cand = m_nextSiblings[cand]; // next sibling
      }
    }

    /// <summary>
    /// Ops are stored in pre-order, so a node's first child, if any, is the next op and sits one
    /// level deeper. It returns -1 otherwise, including for the last op.
    /// </summary>
    internal int FirstChild(int index)
    {
      if ((index + 1) >= m_numOps)
        return -1;     // No children
      int depth = m_depths[index];
      return (m_depths[index + 1] == (depth + 1)) ? index + 1 : -1;
    }

    /// <summary>
    /// True only for two non-empty objects with equal child counts whose children, walked in
    /// parallel through sibling links, carry identical field ids in the same order.
    /// </summary>
    internal bool SameFieldIds(int p1, int p2)
    {
      if (m_numChildren[p1] != m_numChildren[p2]
        || m_numChildren[p1] == 0
        || !IsObject(m_ops[p1]) || !IsObject(m_ops[p2])) return false;
      int c1 = FirstChild(p1);
      int c2 = FirstChild(p2);
      do
      {
        if (m_fieldIDs[c1] != m_fieldIDs[c2]) return false;
        c1 = m_nextSiblings[c1];
        c2 = m_nextSiblings[c2];
        if (c1 == -1)
          return c2 == -1;
      }
      while (c2 != -1);
      return false;
    }

    internal bool IsArray(int op)
    {
      return (op & OsonConstants.NODE_TYPE_MASK) == OsonConstants.ARRAY;
    }

    internal bool IsObject(int op)
    {
      return (op & OsonConstants.NODE_TYPE_MASK) == OsonConstants.OBJECT;
    }

    internal bool IsStructure(int op)
    {
      return op < 0;
    }

    /// <summary>
    /// Writes the low 32 bits of each packed entry as a child offset. When relative offsets are on,
    /// the parent's own offset is subtracted first. The width is 2 or 4 bytes, chosen by the tree
    /// segment size.
    /// </summary>
    internal void WriteChildOffsets(int childCt, long[] arr, int fixedOffset)
    {
      int offsetToSubtract = m_relativeOffsets ? fixedOffset : 0;
      if (m_treeSegmentSize < OsonConstants.UINT16_MAX)
      {
        for (int j = 0; j < childCt; ++j)
        {
          short offset = (short)(arr[j] & 0xffffL);
          offset -= (short)offsetToSubtract;
          this.WriteShort(offset);
        }
      }
      else
      {
        for (int j = 0; j < childCt; ++j)
        {
          int offset = (int)(arr[j] & 0xFFFFFFFFL);
          offset -= offsetToSubtract;
          this.WriteInt(offset);
        }
      }
    }

    /// <summary>
    /// Same as the overload above, but for arrays, whose offsets are plain ints.
    /// </summary>
    internal void WriteChildOffsets(int childCt, int[] arr, int fixedOffset)
    {
      int offsetToSubtract = m_relativeOffsets ? fixedOffset : 0;
      if (m_treeSegmentSize < OsonConstants.UINT16_MAX)
      {
        for (int j = 0; j < childCt; ++j)
        {
          short offset = (short)(arr[j] & 0xffff);
          this.WriteShort(offset - offsetToSubtract);
        }
      }
      else
      {
        for (int j = 0; j < childCt; ++j)
        {
          int offset = arr[j];
          this.WriteInt(offset - offsetToSubtract);
        }
      }

    }

    /// <summary>
    /// Scratch buffers reused across containers and documents. They only grow, so entries beyond ct
    /// are left over from earlier use.
    /// </summary>
    internal void InitTemporaryLongArray(int ct)
    {
      if (m_temporaryLongArray == null || m_temporaryLongArray.Length < ct)
        m_temporaryLongArray = new long[ct];
    }

    internal void InitTemporaryIntArray(int ct)
    {
      if (m_temporaryIntArray == null || m_temporaryIntArray.Length < ct)
        m_temporaryIntArray = new int[ct];
    }

    /// <summary>
    /// Assigns each op its byte offset in the tree segment, first assuming 2-byte child offsets. If
    /// the running total reaches UINT16_MAX, the pass is abandoned and redone with 4-byte offsets,
    /// because every container's size depends on that width. Duplicates take the offset of the op
    /// they replace, which comes earlier and is already placed. The final total becomes
    /// m_treeSegmentSize, which later decides widths and flags.
    /// </summary>
    internal void ComputeOffsets()
    {
      if (m_offsets == null || m_numOps > m_offsets.Length)
        m_offsets = new int[m_numOps];
      int offset = 0;
      m_tinyNodeCount = 0;
      for (int i = 0; i < m_numOps; ++i)
      {
        if (IsShared(i))
        {
          // m_numChildren holds the original's index negated, so -7 makes this op share op 7's
          // offset.
          m_offsets[i] = m_offsets[-m_numChildren[i]];
        }
        else
        {
          m_offsets[i] = offset;
          if (IsFirstChildObjectOfArray(i))
            TryFieldIdSharing(i);
          int size = this.SizeOfOp(i, 2);
          CountTiny(i, size);
          offset += size;
          if (offset >= OsonConstants.UINT16_MAX)
          {
            // Marker that triggers the second pass with 4-byte offsets.
            offset = -1;
            break;
          }
        }
      }
      if (offset != -1)
      {
        m_treeSegmentSize = offset;
        return;
      }
      // redo computing offsets - bigger fixed width
      offset = 0;
      m_tinyNodeCount = 0;
      for (int i = 0; i < m_numOps; ++i)
      {
        if (IsShared(i))
        {
          m_offsets[i] = m_offsets[-m_numChildren[i]];
        }
        else
        {
          m_offsets[i] = offset;
          if (IsFirstChildObjectOfArray(i))
            TryFieldIdSharing(i);
          int size = this.SizeOfOp(i, 4);
          CountTiny(i, size);
          offset += size;
          // A negative running total means the int overflowed, so the tree segment cannot be
          // addressed.
          if (offset < 0)
          {
            throw OracleJsonExceptions.IMAGE_TOO_BIG.Create(GetExceptionFactory());
          }
        }
      }
      m_treeSegmentSize = offset;
    }

    /// <summary>
    /// Duplicates store a negated index in m_numChildren, while real counts and lengths are
    /// non-negative.
    /// </summary>
    internal bool IsShared(int opIndex)
    {
      return m_numChildren[opIndex] < 0;
    }

    /// <summary>
    /// Adds to m_tinyNodeCount, which WriteHeader emits when the tiny-node flag is set.
    /// </summary>
    internal void CountTiny(int i, int size)
    {
      if (IsStructure(m_ops[i])) // container
      {
        if (size < OsonConstants.TINY_LIMIT || (IsObject(m_ops[i]) && IsReferredTo(m_ops[i])))
        {
          // count those that will be tiny and update header
          ++m_tinyNodeCount;
        }
      }
    }

    /// <summary>
    /// True when op i is an object that directly follows its parent array, meaning it is the
    /// array's first element; this is where field-id sharing starts.
    /// </summary>
    internal bool IsFirstChildObjectOfArray(int i)
    {
      return IsObject(m_ops[i]) && i > 0 && FirstChild(i - 1) == i && IsArray(m_ops[i - 1]);
    }

    /// <summary>
    /// Returns the number of bytes the op will take in the tree segment for the given child-offset
    /// width. It must match writeTreeNodeSegment exactly. Example: an array with 3 children and
    /// 2-byte offsets takes 1 + 1 + 6 = 10 bytes.
    /// </summary>
    internal int SizeOfOp(int index, int offsetSize)
    {
      int op = m_ops[index];
      if (IsShared(index))
        return 0;
      if (IsArray(op))
      {
        int childCt = m_numChildren[index];
        int byteCt = BytesForNum(childCt);
        return 1 // opcode
          + byteCt // number of children
          + offsetSize * childCt;
        // child offsets
      }
      else if (IsObject(op))
      {
        int childCt = m_numChildren[index];
        if (SharesFields(op))
        { // use fieldIds from inlist node
          // Opcode, one offset to the object whose field ids are reused, then the child offsets;
          // no count and no field ids.
          return 1 + offsetSize + childCt * offsetSize;
        }
        else
        {
          int byteCt = BytesForNum(childCt);
          // Field ids take 1, 2 or 4 bytes each, depending on the number of distinct keys; 5
          // members with 2-byte ids take 10 bytes.
          int fidBytes = childCt;
          if (m_distinctKeysSize >= OsonConstants.UINT16_MAX)
            fidBytes *= 4;
          else if (m_distinctKeysSize >= OsonConstants.BYTE_MAX)
            fidBytes *= 2;

          return 1 // opcode
          + byteCt // number of children
            + fidBytes // field ids
            + childCt * offsetSize; // child offsets
        }
      }

      if (op <= 0x1F)
      {
        return 1 // opcode
          + op // length of string
          ;
      }
      if (OsonConstants.IsSB4(op) || OsonConstants.IsSB8(op)
        || OsonConstants.IsOraNum16(op) || OsonConstants.IsDec_16(op))
      {
        return 1 // opcode
          + m_numChildren[index] // length of oranumber
          ;
      }
      switch (op)
      {
        case OsonConstants.TRUE:
          return 1;
        case OsonConstants.FALSE:
          return 1;
        case OsonConstants.NULL:
          return 1;
        case OsonConstants.STRING1:
          return 2 // opcode + valueLen
            + m_numChildren[index] // length of string
            ;
        case OsonConstants.STRING2:
          return 3 // opcode + valueLen
            + m_numChildren[index] // length of string
            ;
        case OsonConstants.STRING4:
          return 5 // opcode + valueLen
            + m_numChildren[index] // length of string
            ;
        case OsonConstants.ORA_NUM:
        case OsonConstants.DEC_STRING:
          return 2 // opcode + valueLen
            + m_numChildren[index] // length of string
            ;
        case OsonConstants.BINARY_DOUBLE:
          return 9; // opcode + 8 bytes
        case OsonConstants.BINARY_FLOAT:
          return 5; // opcode + 4 bytes
        case OsonConstants.IDTYPE:
          return 2 // opcode + valueLen
            + m_numChildren[index] // length of value
            ;
        case OsonConstants.BINARY2:
          return 3 // opcode + valueLen
            + m_numChildren[index] // length of value
            ;
        case OsonConstants.BINARY4:
          return 5 // opcode + valueLen
            + m_numChildren[index] // length of value
            ;
        case OsonConstants.TIMESTAMP:
          return 1 + OsonPrimitiveConversions.SIZE_TIMESTAMP;
        case OsonConstants.TIMESTAMP_FRACLESS:
          return 1 + OsonPrimitiveConversions.SIZE_TIMESTAMP_NOFRAC;
        case OsonConstants.TIMESTAMP_TZ:
          return 1 + OsonPrimitiveConversions.SIZE_TIMESTAMPTZ;
        case OsonConstants.DATE:
          return 1 + OsonPrimitiveConversions.SIZE_DATE;
        case OsonConstants.INTERVAL_DS:
          return 1 + OsonPrimitiveConversions.SIZE_INTERVALDS;
        case OsonConstants.INTERVAL_YM:
          return 1 + OsonPrimitiveConversions.SIZE_INTERVALYM;
        case OsonConstants.NUM_STRING:
          int ct = this.m_numChildren[index];
          if (ct == 0)
            return 0;
          return 1 + 1 + ct;
        default:
          throw new NotSupportedException(op.ToString());
      }
    }

    /// <summary>
    /// Width of a child-count field, 1, 2 or 4 bytes, using the same limits writeTreeNodeSegment
    /// applies when it writes the count.
    /// </summary>
    internal int BytesForNum(int i)
    {
      if (i < OsonConstants.BYTE_MAX)
        return 1;
      else if (i < OsonConstants.UINT16_MAX)
        return 2;
      else
        return 4;
    }

    /// <summary>
    /// Objects with at most ISORT_THRESHOLD members get SMALL_TYPE_OBJECT_MASK. This is the same
    /// cut-off below which their members are left unsorted.
    /// </summary>
    internal int FlagObject(int op, int numChildren)
    {
      if (numChildren <= OsonConstants.ISORT_THRESHOLD)
        return FlagObjectOrArray(op, numChildren)
          | OsonConstants.SMALL_TYPE_OBJECT_MASK;
      else
        return FlagObjectOrArray(op, numChildren);
    }

    /// <summary>
    /// Adds the child-count width flags and the large tree segment flag to the opcode, so the field
    /// widths that follow can be told apart.
    /// </summary>
    internal int FlagObjectOrArray(int op, int numChildren)
    {
      if (numChildren >= OsonConstants.BYTE_MAX)
      {
        if (numChildren < OsonConstants.UINT16_MAX)
          op |= OsonConstants.MEDIUM_CHILDREN_FLAG_MASK;
        else
          op |= OsonConstants.LARGE_CHILDREN_FLAG_MASK;
      }
      if (m_treeSegmentSize > OsonConstants.UINT16_MAX)
        op |= OsonConstants.LARGE_TREE_SEGMENT_SIZE_FLAG_MASK;
      return op;
    }

    internal void writeUb2Array(int[] arr, int len)
    {
      for (int i = 0; i < len; ++i)
        WriteShort(arr[i]);
    }

    internal void WriteUb4Array(int[] arr, int len)
    {
      for (int i = 0; i < len; ++i)
        WriteInt(arr[i]);
    }

    /// <summary>
    /// Big-endian, most significant byte first. It flushes unless four bytes remain: with an
    /// 8192-byte buffer, position 8188 still fits and 8189 flushes.
    /// </summary>
    internal void WriteInt(int value)
    {
      if (m_outBufferPos + 3 >= m_outBuffer.Length)
      {
        this.FlushBuffer();
      }
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value >> 24 & 0xFF));
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value >> 16 & 0xFF));
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value >> 8 & 0xFF));
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value & 0xFF));
    }

    /// <summary>
    /// Same byte layout as WriteInt, for unsigned header values.
    /// </summary>
    internal void WriteUInt(uint value)
    {
      if (m_outBufferPos + 3 >= m_outBuffer.Length)
      {
        this.FlushBuffer();
      }
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value >> 24 & 0xFF));
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value >> 16 & 0xFF));
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value >> 8 & 0xFF));
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value & 0xFF));
    }

    /// <summary>
    /// Writes only the low 16 bits of value, high byte first.
    /// </summary>
    internal void WriteShort(int value)
    {
      if (m_outBufferPos + 1 >= m_outBuffer.Length)
      {
        this.FlushBuffer();
      }
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value >> 8 & 0xFF));
      m_outBuffer[m_outBufferPos++] = unchecked((byte)(value & 0xFF));
    }

    /// <summary>
    /// Writes only the low 8 bits of b.
    /// </summary>
    internal void WriteByte(int b)
    {
      if (m_outBufferPos >= m_outBuffer.Length)
      {
        this.FlushBuffer();
      }
      m_outBuffer[m_outBufferPos++] = unchecked((byte)b);
    }

    /// <summary>
    /// Hands the buffered bytes to the BinaryWriter and rewinds the buffer.
    /// </summary>
    internal void FlushBuffer()
    {
      m_outWriter.Write(m_outBuffer, 0, m_outBufferPos);
      m_outBufferPos = 0;
    }

    /// <summary>
    /// Copies into the buffer, flushing first when the data would overflow it. A block at least as
    /// large as the buffer goes straight to the writer after that flush, which keeps the output in
    /// order.
    /// </summary>
    internal void Write(byte[] bytes, int start, int len)
    {
      if (m_outBufferPos + len > m_outBuffer.Length)
      {
        this.FlushBuffer();
        if (len >= m_outBuffer.Length)
        {
          m_outWriter.Write(bytes, start, len);
          return;
        }
      }
      Array.Copy(bytes, start, m_outBuffer, m_outBufferPos, len);
      m_outBufferPos += len;
    }

    /// <summary>
    /// Keeps an opcode and its payload together in the buffer, flushing first when the pair would
    /// not fit.
    /// </summary>
    internal void WriteOpAndData(int op, byte[] bytes, int start, int len)
    {
      if (m_outBufferPos + (len + 1) > m_outBuffer.Length)
      {
        this.FlushBuffer();
        if ((len + 1) >= m_outBuffer.Length)
        {
          m_outWriter.Write(op);
          m_outWriter.Write(bytes, start, len);
          return;
        }
      }
      m_outBuffer[m_outBufferPos++] = unchecked((byte)op);
      Array.Copy(bytes, start, m_outBuffer, m_outBufferPos, len);
      m_outBufferPos += len;
    }

    /// <summary>
    /// Prepares a pooled instance for a new document on outStream. Counters and sharing indices
    /// return to empty, the header flags to their starting value, and the options to the static
    /// defaults. Arrays keep their grown size. Key buckets are zeroed here only if
    /// WriteNameDictionary did not already clear them during the last Close.
    /// </summary>
    internal void Reset(Stream outStream)
    {
      this.m_outWriter = new BinaryWriter(outStream);
      this.m_valueHeapSize = 0;
      this.m_numOps = 0;
      this.m_distinctKeysSize = 0;
      m_seenHashSize = 0;
      this.m_headerFlags = 8198;
      bigKeys = null;
      bigKeysHeapSize = 0;

      this.SetUseRelativeOffsets(DEFAULT_RELATIVE_OFFSETS);
      this.SetTinyNodeStat(DEFAULT_TINYNODE);
      this.SetSimpleValueSharing(DEFAULT_SIMPLE_VALUE_SHARING);
      this.SetLastValueSharing(DEFAULT_LAST_VALUE_SHARING);
      // Buckets hold field index + 1 in a filled prefix, so zeroing that prefix is enough to empty
      // a bucket.
      if (this.m_keysNeedReset)
      {
        for (int i = 0; i < m_keys.Length; ++i)
          for (int j = 0; m_keys[i] != null && j < m_keys[i].Length && m_keys[i][j] != 0; ++j)
          {
            m_keys[i][j] = 0;
            if (m_lastValueSharing)
              m_keysLastSeenValue[i][j] = 0;
          }
      }
      m_opLastValue = -1;
      m_keysNeedReset = true;
      m_depth = 0;
      this.m_outBufferPos = 0;
      m_tinyNodeCount = 0;
      m_opTrue = m_opFalse = m_opNull = m_opZero = m_opOne = m_opEmptyString = m_opEmptyObject = m_opEmptyArray = -1;
      m_keyI = m_keyJ = -1;
      m_ctx.Init();
      m_ctx.SetExceptionFactory(GetExceptionFactory());
    }

    /// <summary>
    /// Creates the 256-row table on first use and makes row i at least as long as bucket i, keeping
    /// existing entries when a row is widened.
    /// </summary>
    internal void InitKeysLastSeenValue(int i)
    {
      if (m_keysLastSeenValue == null)
        m_keysLastSeenValue = new int[256][];
      if (m_keysLastSeenValue[i] == null)
        m_keysLastSeenValue[i] = new int[m_keys[i].Length];
      else if (m_keysLastSeenValue[i].Length < m_keys[i].Length)
        Array.Resize(ref m_keysLastSeenValue[i], m_keys[i].Length);
    }

    /// <summary>
    /// Controls whether the header's tiny-node count field carries m_tinyNodeCount or zero.
    /// </summary>
    internal void SetTinyNodeStat(bool value)
    {
      if (value)
        this.m_headerFlags |= OsonConstants.TINY_NODES_COUNT_INCLUDED_MASK;
      else
        this.m_headerFlags &= ~OsonConstants.TINY_NODES_COUNT_INCLUDED_MASK;
    }

    internal void SetUseRelativeOffsets(bool value)
    {
      this.m_relativeOffsets = value;
    }

    internal void SetSimpleValueSharing(bool value)
    {
      this.m_simpleValueSharing = value;
    }

    internal void SetLastValueSharing(bool value)
    {
      this.m_lastValueSharing = value;
    }

    /// <summary>
    /// The raw length picks the opcode: the full timestamp size gives TIMESTAMP, and any other
    /// length is stored as TIMESTAMP_FRACLESS.
    /// </summary>
    internal void WriteTimestamp(byte[] raw)
    {
      if (raw.Length == OsonPrimitiveConversions.SIZE_TIMESTAMP)
        FixedBinary(OsonConstants.TIMESTAMP, raw.Length, raw);
      else
        FixedBinary(OsonConstants.TIMESTAMP_FRACLESS, raw.Length, raw);
    }

    internal void WriteDate(byte[] raw)
    {
      FixedBinary(OsonConstants.DATE, OsonPrimitiveConversions.SIZE_DATE, raw);
    }

    internal void WriteIntervalYM(byte[] raw)
    {
      FixedBinary(OsonConstants.INTERVAL_YM, OsonPrimitiveConversions.SIZE_INTERVALYM, raw);
    }

    internal void WriteIntervalDS(byte[] raw)
    {
      FixedBinary(OsonConstants.INTERVAL_DS, OsonPrimitiveConversions.SIZE_INTERVALDS, raw);
    }

    /// <summary>
    /// Rejects raw values whose length differs from the fixed size the opcode implies, because the
    /// tree segment writes that size with no length field.
    /// </summary>
    internal void FixedBinary(int op, int len, byte[] bytes)
    {
      if (len != bytes.Length) throw new ArgumentException();
      AddOpAndValue(op, bytes);
    }

    /// <summary>
    /// Finalises the image, and the order matters. The key heap must exist before the header and
    /// dictionary sizes are known, and offsets must exist before the header records the tree size.
    /// The dictionaries come before the tree because they fill m_fidMap, which PackOffsets reads.
    /// IOExceptions are rewrapped as IO errors from the exception factory.
    /// </summary>
    public void Close()
    {
      m_ctx.Close();
      try
      {
        this.InitializeKeyHeap();
        this.ComputeOffsets();
        this.WriteHeader();
        this.WriteNameDictionary();
        if (bigKeys != null)
          this.WriteNameDictionary2();
        this.writeTreeNodeSegment();
        this.FlushBuffer();
        this.m_outWriter.Close();
      }
      catch (IOException e)
      {
        throw OracleJsonExceptions.IO.Create(GetExceptionFactory(), e);
      }
    }

    /// <summary>
    /// Adds a string value. It reserves four bytes per char, encodes into the value heap, then
    /// picks the opcode by encoded length. A string equal to the key's previous value, or any empty
    /// string under simple sharing, is not recorded as the key's last value. Its bytes stay in the
    /// heap even when it becomes a duplicate.
    /// </summary>
    internal void WriteString(string value)
    {
      PreOp();
      // Computed in long, so a very long string raises IMAGE_TOO_BIG instead of overflowing int.
      long maxStringOctetLength = value.Length * 4L; // MAX_CHAR_BYTES is 4 for UTF-8
      if (maxStringOctetLength <= int.MaxValue)
        this.ExpandValueHeap((int)maxStringOctetLength);
      else
        throw OracleJsonExceptions.IMAGE_TOO_BIG.Create(GetExceptionFactory());

      m_valueIndex[m_numOps] = m_valueHeapSize;
      int newpos = WriteString(value, m_valueHeap, m_valueHeapSize);
      int strlen = newpos - m_valueHeapSize;
      m_valueHeapSize = newpos;
      WriteStringOp(newpos, strlen);
      bool isDuplicate = CheckStringDuplicate(strlen);
      PostOp(!isDuplicate);
    }

    /// <summary>
    /// Last-value sharing applies when the opcode, length and bytes all match the op recorded for
    /// this key; the new op then becomes its duplicate. Otherwise, under simple sharing an empty
    /// string points to the document's first empty string. That first empty string itself still
    /// returns true.
    /// </summary>
    internal bool CheckStringDuplicate(int len)
    {
      // check for copy - string blah, string blah
      if (m_lastValueSharing && m_opLastValue != -1
        && m_ops[m_numOps - 1] == m_ops[m_opLastValue]
        && m_numChildren[m_opLastValue] == len
        && Equals(m_valueHeap, m_valueIndex[m_numOps - 1],
        m_valueHeap, m_valueIndex[m_opLastValue], len))
      {
        this.MarkDuplicate(m_numOps - 1, m_opLastValue);
        this.m_headerFlags |= OsonConstants.LAST_VALUE_SHARING_MASK;
        return true;
      }
      if (len == 0 && m_simpleValueSharing)
      {
        if (m_opEmptyString == -1)
          m_opEmptyString = m_numOps - 1;
        else
        {
          this.m_headerFlags |= OsonConstants.SIMPLE_VALUE_SHARING_MASK;
          this.MarkDuplicate(m_numOps - 1, m_opEmptyString);
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Like WriteString, but for UTF-8 the caller has already encoded; the bytes are copied as
    /// given.
    /// </summary>
    internal void WriteUTF8String(byte[] array, int offset, int len)
    {
      PreOp();
      this.ExpandValueHeap(len);
      m_valueIndex[m_numOps] = m_valueHeapSize;
      int newpos = WriteUTF8String(array, offset, len, m_valueHeap, m_valueHeapSize);
      m_valueHeapSize = newpos;
      WriteStringOp(newpos, len);
      CheckStringDuplicate(len);

      PostOp(true);
    }

    /// <summary>
    /// Chooses the string opcode by byte length. Short strings use the length itself as the opcode;
    /// longer ones use STRING1, STRING2 or STRING4, with a 1, 2 or 4-byte length field. The length
    /// is stored in m_numChildren for sizing and writing.
    /// </summary>
    internal void WriteStringOp(int newPos, int len)
    {
      if (len <= OsonConstants.MAX_SHORT_STRING)
        AddOp(len);
      else if (len < OsonConstants.BYTE_MAX)
        AddOp(OsonConstants.STRING1);
      else if (len < OsonConstants.UINT16_MAX)
        AddOp(OsonConstants.STRING2);
      else
        AddOp(OsonConstants.STRING4);
      m_numChildren[m_numOps - 1] = len;
      m_ctx.Primitive();
    }

    /// <summary>
    /// Adds the object op and makes it the current parent. It is posted as not shareable, so it is
    /// never recorded as a key's last value.
    /// </summary>
    internal void WriteStartObject()
    {
      this.PreOp();
      this.AddOp(OsonConstants.OBJECT);
      Push(m_numOps - 1);
      m_ctx.StartObject();
      this.PostOp(false);
    }

    internal void WriteStartArray()
    {
      this.PreOp();
      this.AddOp(OsonConstants.ARRAY);
      Push(m_numOps - 1);
      m_ctx.StartArray();
      this.PostOp(false);
    }

    /// <summary>
    /// Closes the innermost container. Making the closed container the previous sibling links the
    /// next op at the outer level after it, skipping over its children. Under simple sharing, an
    /// empty container becomes a duplicate of the first empty container of the same kind.
    /// </summary>
    public void WriteEnd()
    {
      m_ctx.End();
      m_depth--;
      m_previousSiblingIdx = m_opStack[m_depth];     // end of structure is previous sibling to first child of next structure
      if (m_simpleValueSharing && m_numChildren[m_opStack[m_depth]] == 0)
      {
        int op = m_opStack[m_depth];
        if (IsArray(m_ops[op]))
        {
          if (m_opEmptyArray == -1)
            m_opEmptyArray = op;
          else
          {
            this.m_headerFlags |= OsonConstants.SIMPLE_VALUE_SHARING_MASK;
            this.MarkDuplicate(op, m_opEmptyArray);
          }
        }
        else // can only be empty object
        {
          if (m_opEmptyObject == -1)
            m_opEmptyObject = op;
          else
          {
            this.m_headerFlags |= OsonConstants.SIMPLE_VALUE_SHARING_MASK;
            this.MarkDuplicate(op, m_opEmptyObject);
          }
        }
      }
    }

    /// <summary>
    /// Stores the canonical 8-byte form, so equal doubles for the same key match byte for byte in
    /// TryMarkDuplicate.
    /// </summary>
    internal void WriteDouble(double value)
    {
      byte[] bytes = OsonPrimitiveConversions.DoubleToCanonicalFormatBytes(value);
      AddOpAndValue(OsonConstants.BINARY_DOUBLE, bytes);
    }

    /// <summary>
    /// Booleans have no heap bytes. With simple sharing, each repeat of true or false after the
    /// first points at that first op.
    /// </summary>
    internal void WriteBoolean(bool value)
    {
      PreOp();
      if (value)
      {
        AddOp(OsonConstants.TRUE);
        if (m_simpleValueSharing)
        {
          if (m_opTrue == -1)
            m_opTrue = m_numOps - 1;
          else
          {
            this.m_headerFlags |= OsonConstants.SIMPLE_VALUE_SHARING_MASK;
            MarkDuplicate(m_numOps - 1, m_opTrue);
          }
        }
      }
      else
      {
        AddOp(OsonConstants.FALSE);
        if (m_simpleValueSharing)
        {
          if (m_opFalse == -1)
            m_opFalse = m_numOps - 1;
          else
          {
            this.m_headerFlags |= OsonConstants.SIMPLE_VALUE_SHARING_MASK;
            MarkDuplicate(m_numOps - 1, m_opFalse);
          }
        }
      }
      m_ctx.Primitive();
      PostOp(true);
    }

    /// <summary>
    /// Dispatches on the value's representation: decimal form first, then a 4-byte int, then an
    /// 8-byte int, and otherwise its raw bytes through WriteNumber.
    /// </summary>
    internal void WriteOraNumber(OracleJsonDecimal value)
    {
      OracleJsonDecimal bnd = value;
      if (bnd.IsDec())
        WriteDecimal(bnd.BigDecimalValue());
      else if (bnd.IsSB4())
        WriteSB4(bnd.IntValue());
      else if (bnd.IsSB8())
        WriteSB8(bnd.LongValue());
      else WriteNumber(bnd.Raw());
    }

    internal void WriteDecimal(decimal value)
    {
      byte[] bytes = OsonPrimitiveConversions.ToNumber(value);
      WriteDecimal(bytes);
    }

    /// <summary>
    /// Same length rule as WriteNumber, but with the MASK_DEC_16 and DEC_STRING opcodes.
    /// </summary>
    internal void WriteDecimal(byte[] bytes)
    {
      if (bytes.Length <= 8)
      {
        int op = (bytes.Length - 1) | OsonConstants.MASK_DEC_16;
        AddOpAndValue(op, bytes);
      }
      else if (bytes.Length < 256)
      {
        AddOpAndValue(OsonConstants.DEC_STRING, bytes);
      }
    }

    internal void WriteDecimal(System.Numerics.BigInteger value)
    {
      WriteDecimal(OsonPrimitiveConversions.ToNumber(value));
    }

    /// <summary>
    /// The opcode carries the encoded byte count itself, not the count minus one as in WriteNumber.
    /// </summary>
    internal void WriteSB4(int value)
    {
      byte[] bytes = OsonPrimitiveConversions.ToNumber((long)value);
      int op = bytes.Length | OsonConstants.MASK_SB4;
      AddOpAndValue(op, bytes);
    }

    /// <summary>
    /// Stores the replaced-by index negated in m_numChildren: op 12 duplicating op 5 gets -5.
    /// IsShared, ComputeOffsets and writeTreeNodeSegment all depend on this encoding.
    /// </summary>
    internal void MarkDuplicate(int index, int replacingIndex)
    {
      m_numChildren[index] = -replacingIndex;
    }

    /// <summary>
    /// Runs before AddOp, so the op being added sits at index m_numOps. It compares the opcode,
    /// length and bytes against the key's previous value; on a match, the value is not copied into
    /// the heap.
    /// </summary>
    internal bool TryMarkDuplicate(int op, byte[] bytes)
    {
      if (m_lastValueSharing && m_opLastValue != -1 && op == m_ops[m_opLastValue]
       && m_numChildren[m_opLastValue] == bytes.Length
       && Equals(bytes, 0, m_valueHeap, m_valueIndex[m_opLastValue], bytes.Length))
      {
        this.MarkDuplicate(m_numOps, m_opLastValue);
        m_headerFlags |= OsonConstants.LAST_VALUE_SHARING_MASK;
        return true;
      }
      return false;
    }

    internal void AddOpAndValue(int op, byte[] raw)
    {
      AddOpAndValueNoPostOp(op, raw);
      PostOp(true);
    }

    /// <summary>
    /// Common path for scalars backed by the heap: PreOp, then either a duplicate mark or a heap
    /// copy with its length in m_numChildren, then AddOp. PostOp is left to the caller, so
    /// WriteNumber can apply its own sharing first.
    /// </summary>
    internal void AddOpAndValueNoPostOp(int op, byte[] raw)
    {
      PreOp();
      if (!TryMarkDuplicate(op, raw))
      {
        AddValue(raw);
        m_numChildren[m_numOps] = raw.Length;
      }
      AddOp(op);
      m_ctx.Primitive();
    }

    public void WriteSB8(long value)
    {
      byte[] bytes = OsonPrimitiveConversions.ToNumber(value);
      int op = bytes.Length | OsonConstants.MASK_SB8;
      AddOpAndValue(op, bytes);
    }

    /// <summary>
    /// Uses invariant-culture text so the digits do not depend on the current culture. The length
    /// must fit the single length byte that the tree segment writes.
    /// </summary>
    internal void WriteNumberAsString(decimal bd)
    {
      byte[] bytes = System.Text.Encoding.UTF8.GetBytes(bd.ToString(System.Globalization.CultureInfo.InvariantCulture));
      if (bytes.Length > OsonConstants.BYTE_MAX)
        throw new ArgumentException();
      AddOpAndValue(OsonConstants.NUM_STRING, bytes);
    }

    /// <summary>
    /// The length field is 2 bytes below UINT16_MAX and 4 bytes otherwise.
    /// </summary>
    internal void WriteBytes(byte[] bytes)
    {
      int op = (bytes.Length < OsonConstants.UINT16_MAX)
        ? OsonConstants.BINARY2
        : OsonConstants.BINARY4;
      AddOpAndValue(op, bytes);
    }

    /// <summary>
    /// Identifiers longer than 16 bytes are rejected.
    /// </summary>
    internal void WriteId(byte[] bytes)
    {
      if (bytes.Length > 16)
        throw new NotSupportedException();
      AddOpAndValue(OsonConstants.IDTYPE, bytes);
    }

    internal void WriteFloat(float value)
    {
      byte[] bytes = OsonPrimitiveConversions.FloatToCanonicalFormatBytes(value);
      AddOpAndValue(OsonConstants.BINARY_FLOAT, bytes);
    }

    /// <summary>
    /// Registers the member name for the next value. It writes m_fieldIDs[m_numOps] before the
    /// value's PreOp runs, hence the explicit capacity check. The hash picks one of 256 buckets.
    /// Keys too long for the small dictionary go to bigKeys and are stored as negative numbers.
    /// Other keys reuse an existing field index or are appended to m_distinctKeys. m_keyI and, for
    /// small keys, m_keyJ are left set for PostOp.
    /// </summary>
    internal void WriteKey(String key)
    {
      m_ctx.PendingKey();

      if (m_numOps >= m_ops.Length)
        this.ExpandOp();

      // Ohash also reports the key's length through keylen.
      m_keyI = OsonHeader.Ohash(key, keylen);

      if (keylen.Value > OsonConstants.MAX_SMALL_KEY_LENGTH)
      {
        if (keylen.Value > OsonConstants.MAX_BIG_KEY_LENGTH)
        {
          throw OracleJsonExceptions.KEY_TOO_LONG.Create(GetExceptionFactory());
        }
        else
        {
          if (bigKeys == null) bigKeys = new SortedDictionary<BigKey, int>();
          var bigKey = new BigKey(key);
          int fidNumber;
          if (!bigKeys.TryGetValue(bigKey, out fidNumber))
          {
            // Big keys are numbered from 1 in first-seen order and stored negated, so the first
            // one is -1.
            fidNumber = bigKeys.Count + 1;
            bigKeys.Add(bigKey, fidNumber);
          }

          m_fieldIDs[m_numOps] = -fidNumber;      // BigKey index is stored

          return;
        }
      }
      var bucket = m_keys[m_keyI];
      if (bucket == null)
        bucket = m_keys[m_keyI] = new int[2];
      for (m_keyJ = 0; m_keyJ < bucket.Length; ++m_keyJ)
      {
        int candidateFieldIndex = bucket[m_keyJ] - 1;
        if (candidateFieldIndex == -1) break;  // empty slot
        // For a matching key, its index is reused. Under last-value sharing, the op last written
        // for it is fetched so the coming value can be compared against it.
        if (m_distinctKeys[candidateFieldIndex].Equals(key))
        {
          m_fieldIDs[m_numOps] = candidateFieldIndex;
          if (m_lastValueSharing)
            m_opLastValue = m_keysLastSeenValue[m_keyI][m_keyJ];
          return;
        }
      }
      // No empty slot was found, so the bucket is doubled; m_keyJ already points at the first new
      // slot.
      if (m_keyJ >= bucket.Length) // full
      {
        Array.Resize(ref m_keys[m_keyI], m_keys[m_keyI].Length * 2);
        bucket = m_keys[m_keyI];
      }
      else if (m_keyJ == 0 && m_seenHashSize < OsonGeneratorState.SEEN_HASH_THRESHOLD)
      {
        // The first entry in a bucket records its hash, so WriteNameDictionary can visit only the
        // used buckets while there are few of them.
        m_seenHash[m_seenHashSize++] = m_keyI;
      }
      if (m_distinctKeysSize + 1 >= m_distinctKeys.Length)
      {
        Array.Resize(ref m_distinctKeys, m_distinctKeys.Length * 2);
        bucket = m_keys[m_keyI];
      }
      // Example: the first key of a document, hashing to 17, gets field index 0, and slot 0 of
      // bucket 17 stores 1.
      m_fieldIDs[m_numOps] = m_distinctKeysSize;
      m_distinctKeys[m_distinctKeysSize++] = key;
      bucket[m_keyJ] = m_distinctKeysSize;
    }

    /// <summary>
    /// Like WriteBoolean: no heap bytes, and under simple sharing every repeat shares the first
    /// null.
    /// </summary>
    internal void WriteNull()
    {
      PreOp();
      AddOp(OsonConstants.NULL);
      if (m_simpleValueSharing)
      {
        if (m_opNull == -1)
          m_opNull = m_numOps - 1;
        else
        {
          m_headerFlags |= OsonConstants.SIMPLE_VALUE_SHARING_MASK;
          MarkDuplicate(m_numOps - 1, m_opNull);
        }
      }
      m_ctx.Primitive();
      PostOp(true);
    }

    /// <summary>
    /// Option values that Reset applies to every document.
    /// </summary>
    internal static bool DEFAULT_SIMPLE_VALUE_SHARING = false;
    internal static bool DEFAULT_LAST_VALUE_SHARING = false;
    internal static bool DEFAULT_RELATIVE_OFFSETS = false;
    internal static bool DEFAULT_TINYNODE = true;

    internal static int SEEN_HASH_THRESHOLD = 64;      // used to speed reset of bucket array by only looking at hash values seen, but after this threshold count, just search full bucket array
    internal static int INITIAL_OPS = 64;
    internal static int OUT_BUFFER_SIZE = 8 * 1024;
    /// <summary>
    /// Precomputed encodings that WriteNumber compares against in order to share ones and zeros.
    /// </summary>
    internal static byte[] ONE = OsonPrimitiveConversions.ToNumber(1L);
    internal static byte[] ZERO = OsonPrimitiveConversions.ToNumber(0L);

    // values from sharing logic
    internal int m_opNull;
    /// <summary>
    /// Index of the first op of each shareable constant in this document, or -1 until one is
    /// written; later equal values become duplicates of it.
    /// </summary>
    internal int m_opTrue;
    internal int m_opFalse;
    internal int m_opZero;
    internal int m_opOne;
    internal int m_opEmptyString;
    internal int m_opEmptyObject;
    internal int m_opEmptyArray;
    /// <summary>
    /// Op last recorded as the value of the key just written, or -1. It is meaningful only between
    /// WriteKey and the value's PostOp.
    /// </summary>
    internal int m_opLastValue;

    internal OsonGeneratorStatePool m_pool;
    /// <summary>
    /// 256 hash buckets. Each slot holds field index + 1, with zero meaning empty, and the filled
    /// slots form a prefix.
    /// </summary>
    internal int[][] m_keys = new int[256][];
    /// <summary>
    /// For each bucket slot, the op index of the last shareable value written for that key.
    /// </summary>
    internal int[][] m_keysLastSeenValue;
    /// <summary>
    /// False after WriteNameDictionary has already zeroed the buckets.
    /// </summary>
    internal bool m_keysNeedReset = true;
    /// <summary>
    /// Distinct bucket hashes in first-use order, capped at SEEN_HASH_THRESHOLD entries.
    /// </summary>
    int[] m_seenHash = new int[SEEN_HASH_THRESHOLD];
    int m_seenHashSize;
    /// <summary>
    /// Bucket and slot of the pending key, consumed by PostOp.
    /// </summary>
    int m_keyI;
    int m_keyJ;

    // bytes for keys - maps to fieldNames
    internal string[] m_distinctKeys = new string[16];
    internal int m_distinctKeysSize = 0;

    // temporary key values used in sorting keys
    internal byte[] m_keyHeap;
    internal int m_keyHeapSize = 0;
    /// <summary>
    /// Start of each key's entry in m_keyHeap, by field index.
    /// </summary>
    internal int[] m_keyHeapOffsets;
    /// <summary>
    /// Maps field index to position in the written dictionary. Small keys come first; big keys sit
    /// at m_distinctKeysSize + number - 1.
    /// </summary>
    internal int[] m_fidMap;
    /// <summary>
    /// Out value from OsonHeader.Ohash holding the key's length.
    /// </summary>
    AtomicInt keylen = new AtomicInt();

    /// <summary>
    /// Long keys with their first-seen numbers, iterated in sorted order when written.
    /// </summary>
    private SortedDictionary<BigKey, int> bigKeys;
    /// <summary>
    /// Computed in WriteHeader and reused by WriteNameDictionary2 to choose its offset width.
    /// </summary>
    int bigKeysHeapSize = 0;

    /// <summary>
    /// One opcode per op, in pre-order. Object opcodes gain field-sharing flags during
    /// ComputeOffsets.
    /// </summary>
    internal byte[] m_ops = new byte[INITIAL_OPS];
    // opcode array with arg array for STRING, BIN etc
    internal int m_numOps = 0;
    // per op / opt -- fid, next sibling op, num children; offsets need to be another int array. If both num op and numchildren overloaed with same, one array is enough - num children go negative in case of back pointing nodes
    internal int[] m_nextSiblings = new int[INITIAL_OPS];
    /// <summary>
    /// Tree segment offset of each op, filled in by ComputeOffsets.
    /// </summary>
    internal int[] m_offsets;
    /// <summary>
    /// For object members, the field index, negative for big keys. The first child of a
    /// field-sharing object temporarily holds the op index of the object whose ids it reuses.
    /// </summary>
    internal int[] m_fieldIDs = new int[INITIAL_OPS];

    /// <summary>
    /// Total tree segment bytes; decides between 2 and 4-byte offsets and size fields.
    /// </summary>
    internal int m_treeSegmentSize;
    internal int m_valueHeapSize;
    internal int m_tinyNodeCount;
    /// <summary>
    /// Accumulated while values are written and completed in WriteHeader.
    /// </summary>
    internal short m_headerFlags;

    // keep stack of unclosed structures where each entry has numchildren so far for back-fill
    internal byte m_depth = 0;
    internal int m_previousSiblingIdx = -1;   // store index of prev node created which is then filled in with position of next sibling when new node created
    /// <summary>
    /// Depth of each op, used by FirstChild.
    /// </summary>
    internal byte[] m_depths = new byte[INITIAL_OPS];

    internal int[] m_temporaryIntArray;
    internal long[] m_temporaryLongArray;
    internal byte[] m_valueHeap = new byte[1024];  // boolean, number, string, bin value heaps
    internal int[] m_valueIndex = new int[INITIAL_OPS];		//to value heap
    /// <summary>
    /// Overloaded per op: the child count for containers, the byte length for scalars, or the
    /// negated index of the op it duplicates.
    /// </summary>
    internal int[] m_numChildren = new int[INITIAL_OPS];
    /// <summary>
    /// Indices of the open containers; Push grows it by doubling.
    /// </summary>
    internal int[] m_opStack = new int[2];

    /// <summary>
    /// Receives every key, value, start, end and close call, in write order.
    /// </summary>
    internal StreamContext m_ctx = new StreamContext(null);
    internal BinaryWriter m_outWriter;
    internal int m_outBufferPos;
    /// <summary>
    /// Output staging buffer. All writes go through it except blocks too large for it.
    /// </summary>
    internal byte[] m_outBuffer = new byte[OUT_BUFFER_SIZE];
    internal bool m_relativeOffsets;
    internal bool m_simpleValueSharing;
    internal bool m_lastValueSharing;
  }
}
