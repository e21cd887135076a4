/*
 * Reads a JSON array straight out of an OSON buffer. Init decodes the array's header byte into an
 * element count and the start and width of a table of child offsets, GetChildOffset turns an index
 * into a buffer position, and the getters pass that position to the shared decoders in
 * OsonStructure. Nothing is copied up front; every access decodes the element again. Getters
 * without a default throw for a bad index or a wrong type, while the overloads taking d return d
 * instead.
 */
using OracleInternal.Json.Sql;
using System;

namespace OracleInternal.Json.Binary
{
    abstract class OsonAbstractArray : OsonStructure
    {
        /// <summary>
        /// Decodes the header at pos at once, so the size and the offset table are ready when
        /// construction ends.
        /// </summary>
        internal OsonAbstractArray(OsonContext ctx, int pos) : base(ctx)
        {
            Init(pos);
        }

        /// <summary>
        /// Leaves the header unread; m_pos, m_size and the offset table keep their default values
        /// until Init runs.
        /// </summary>
        protected OsonAbstractArray(OsonContext ctx) : base(ctx) { }

        internal string GetJsonString(int i)
        {
            int offset = GetOffsetWithError(i);
            string s = GetStringInternal(offset);
            if (s == null)
            {
                throw new InvalidCastException();
            }

            return s;
        }

        /// <summary>
        /// GetBooleanInternal reports true only for the true type byte, so a false result stays
        /// ambiguous until the byte is checked against the stored false marker.
        /// </summary>
        internal bool GetBoolean(int i)
        {
            int offset = GetOffsetWithError(i);
            bool b = GetBooleanInternal(offset);
            // A stored false is returned as it is; a non-boolean element throws here.
            if (!b && m_ctx.m_osonBuffer.GetUB1(offset) != OsonConstants.JZNOCT_JBOOLF_C)
            {
                throw new InvalidCastException();
            }
            return b;
        }

        internal bool GetBoolean(int i, bool d)
        {
            int offset = GetChildOffset(i);
            if (offset == -1)
            {
                return d;
            }
            int type = m_ctx.m_osonBuffer.GetUB1(offset);
            // A stored true or false is returned as it is; any other value yields d.
            if (type == OsonConstants.JZNOCT_JBOOLT_C) return true;
            if (type == OsonConstants.JZNOCT_JBOOLF_C) return false;
            return d;
        }

        /// <summary>
        /// A non-numeric element fails the cast with InvalidCastException; how a wider number fits
        /// in an int is left to IntValue.
        /// </summary>
        internal int GetInt(int i)
        {
            int offset = GetOffsetWithError(i);
            return ((OracleJsonNumber)GetValueInternal(offset)).IntValue();
        }

        internal int GetInt(int i, int d)
        {
            int offset = GetChildOffset(i);
            if (offset == -1)
            {
                return d;
            }
            object v = GetValueInternal(offset);
            return v is OracleJsonNumber ? ((OracleJsonNumber)v).IntValue() : d;
        }

        internal bool IsNull(int i)
        {
            int offset = GetOffsetWithError(i);
            return IsNullInternal(offset);
        }

        /// <summary>
        /// Linear scan that decodes every element and compares it with Equals, so nested arrays and
        /// objects get new wrappers on each call.
        /// </summary>
        internal bool Contains(object value)
        {
            for (int i = 0; i < m_size; i++)
            {
                if (GetValueInternal(GetChildOffset(i)).Equals(value))
                {
                    return true;
                }
            }
            return false;
        }

        internal object[] ToArray()
        {
            object[] result = new object[m_size];
            CopyToArray(result);
            return result;
        }

        private void CopyToArray(object[] result)
        {
            for (int i = 0; i < m_size; i++)
            {
                result[i] = GetValueInternal(GetChildOffset(i));
            }
        }

        internal object GetInternal(int i)
        {
            return GetValueInternal(GetOffsetWithError(i));
        }

        internal int IndexOf(Object o)
        {
            for (int i = 0; i < m_size; i++)
            {
                if (GetInternal(i).Equals(o))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Keeps scanning after a match so the highest matching index wins; the result is -1 when
        /// nothing matches or the array is empty.
        /// </summary>
        internal int LastIndexOf(object o)
        {
            int result = -1;
            for (int i = 0; i < m_size; i++)
            {
                if (GetInternal(i).Equals(o))
                {
                    result = i;
                }
            }
            return result;
        }

        public override OracleJsonType GetOracleJsonType()
        {
            return OracleJsonType.ARRAY;
        }

        protected override void Init(int pos)
        {
            base.Init(pos);
            int op = m_ctx.m_osonBuffer.GetUB1(pos);
            InitChildOffseUb(op);
            // Bits valued 8 and 16 of the header choose how many bytes hold the element count: 0
            // means one byte, 8 two bytes, 16 four bytes, and the offset table starts right after
            // the count. For example, a header at 100 with size bits 8 reads the count from 101
            // and 102 and starts the table at 103.
            int fsSize = op & 24;
            // gets the actual size of the array
            m_childArrayOffset = pos + 1;
            if (fsSize == 0)
            {
                m_childArrayOffset += 1;
                m_size = m_ctx.m_osonBuffer.GetUB1(pos + 1);
                return;
            }
            if (fsSize == 8)
            {
                m_childArrayOffset += 2;
                m_size = m_ctx.m_osonBuffer.GetUB2(pos + 1);
                return;
            }
            if (fsSize == 16)
            {
                m_childArrayOffset += 4;
                m_size = m_ctx.m_osonBuffer.GetUB4int(pos + 1);
            }
        }

        /// <summary>
        /// Returns -1 rather than throwing for an index outside 0..m_size-1, which lets the getters
        /// that take a default fall back quietly.
        /// </summary>
        protected override int GetChildOffset(int i)
        {
            if (i < 0 || i >= m_size)
            {
                return -1;
            }
            OsonHeader header = m_ctx.GetHeader();
            // With relative offsets, each table entry is added to this array's own position and
            // wrapped to 16 or 32 bits. Otherwise entries are measured from the tree segment
            // offset given by the header. For example, an entry of 10 for an array at 200 gives
            // 210 in the relative case, or 10 plus the tree segment offset otherwise.
            if (header.RelativeOffsets())
            {
                if (m_childOffsetUb == 2)
                {
                    return (short)(m_ctx.m_osonBuffer.GetShort(m_childArrayOffset + (i * 2)) + (short)m_pos) & 65535;
                }
                return (int)(m_ctx.m_osonBuffer.GetInt(m_childArrayOffset + (i * 4)) + m_pos & 0xFFFFFFFFL);
            }
            else
            {
                if (m_childOffsetUb == 2)
                {
                    return m_ctx.m_osonBuffer.GetUB2(m_childArrayOffset + (i * 2)) + header.GetTreeSegmentOffset();
                }
                return m_ctx.m_osonBuffer.GetUB4int(m_childArrayOffset + (i * 4)) + header.GetTreeSegmentOffset();
            }
        }

        /// <summary>
        /// Turns the -1 from GetChildOffset into IndexOutOfRangeException for the getters that have
        /// no default.
        /// </summary>
        protected int GetOffsetWithError(int i)
        {
            int offset = GetChildOffset(i);
            if (offset == -1)
            {
                throw new IndexOutOfRangeException();
            }
            return offset;
        }
    }
}
