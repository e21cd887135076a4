/*
 * Checks that a stream of JSON generation events is well formed and rejects events that arrive out
 * of order. StreamContext keeps a depth counter plus two BitSets indexed by depth: one records
 * whether each open level is an object or an array, the other whether that level has received a
 * value yet. Callers report each event through StartObject, StartArray, PendingKey, Primitive and
 * End, and BeginValue checks that every object member follows a key and that nothing comes after a
 * finished root value. Close then requires that one complete root value was produced.
 */
#nullable enable

using System;
using System.Collections;
using OracleInternal.Json.Common;

namespace OracleInternal.Json.Binary
{
    internal class BitSet
    {
        private BitArray m_bits = new BitArray(256);

        internal BitSet()
        {
        }

        internal void Set(int bitIndex)
        {
            if (bitIndex < 0)
            {
                throw new IndexOutOfRangeException();
            }

            if (bitIndex >= m_bits.Count)
            {
                // Grows to twice the current count plus 8, so 256 bits become 520.
                m_bits.Length += m_bits.Count + 8;
            }

            m_bits[bitIndex] = true;
        }

        internal bool Get(int bitIndex)
        {
            // Bits outside the array read as unset instead of throwing.
            if (bitIndex < 0 || bitIndex >= m_bits.Count)
            {
                return false;
            }
            return m_bits[bitIndex];
        }

        internal void Clear()
        {
            m_bits.SetAll(false);
        }

        internal void Clear(int bitIndex)
        {
            if (bitIndex >= 0 && bitIndex < m_bits.Count)
            {
                m_bits[bitIndex] = false;
            }
        }
    }

    internal class StreamContext
    {
        internal int m_depth;
        internal BitSet m_stack;
        private BitSet m_hasChildren;
        internal bool m_pendingKey;
        internal bool m_done;
        internal IExceptionFactory m_exceptionFactory;

        internal StreamContext(IExceptionFactory exceptionFactory)
        {
            m_stack = new BitSet();
            m_hasChildren = new BitSet();
            m_exceptionFactory = exceptionFactory;
            Init();
        }

        internal void Init()
        {
            m_stack.Clear();
            m_hasChildren.Clear();
            m_depth = 0;
            m_pendingKey = false;
            m_done = false;
        }

        internal void StartObject()
        {
            BeginValue();
            m_depth++;
            // A set bit marks this depth as an object; StartArray clears it so InObject returns
            // false there.
            m_stack.Set(m_depth);
            // Resets a flag that may be left over from an earlier sibling container at the same
            // depth.
            m_hasChildren.Clear(m_depth);
        }

        internal void PendingKey()
        {
            if (!InObject() || m_pendingKey)
            {
                throw OracleJsonExceptions.BAD_KEY.Create(m_exceptionFactory);
            }
            m_pendingKey = true;
        }

        internal void StartArray()
        {
            BeginValue();
            m_depth++;
            m_stack.Clear(m_depth);
            m_hasChildren.Clear(m_depth);
        }

        internal void End()
        {
            if (m_pendingKey)
            {
                throw OracleJsonExceptions.EXPECTED_VALUE.Create(m_exceptionFactory);
            }

            if (m_depth == 0)
            {
                throw OracleJsonExceptions.BAD_END.Create(m_exceptionFactory);
            }

            m_depth--;
            // Returning to depth 0 means the root container has closed, so any later value fails
            // as extra events.
            if (m_depth == 0)
            {
                m_done = true;
            }
        }

        internal void Primitive()
        {
            BeginValue();
            // A primitive at depth 0 is the whole document.
            if (m_depth == 0)
            {
                m_done = true;
            }
        }

        private void BeginValue()
        {
            if (InObject() && !m_pendingKey)
            {
                throw OracleJsonExceptions.MISSING_KEY.Create(m_exceptionFactory);
            }

            if (m_done)
            {
                throw OracleJsonExceptions.EXTRA_EVENTS.Create(m_exceptionFactory);
            }

            m_pendingKey = false;
            // Runs before StartObject or StartArray increments the depth, so it marks the
            // enclosing level as having a child.
            m_hasChildren.Set(m_depth);
        }

        internal bool InObject()
        {
            // Depth 0 is the top level, which is never an object.
            return m_depth > 0 && m_stack.Get(m_depth);
        }

        internal bool HasChildren()
        {
            return m_hasChildren.Get(m_depth);
        }

        internal void Close()
        {
            if (!m_done)
            {
                throw OracleJsonExceptions.GENERATION_INCOMPLETE.Create(m_exceptionFactory);
            }
        }

        internal void SetExceptionFactory(IExceptionFactory f)
        {
            m_exceptionFactory = f;
        }
    }
}
