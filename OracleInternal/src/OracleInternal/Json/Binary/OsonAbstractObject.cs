/*
 * Reads an object node from a shared binary JSON buffer, decoding values only when they are asked
 * for. Init reads the node byte, the child count, and where the field id table and the child
 * offset table begin. The node may instead take its count and field ids from another node in the
 * tree segment. A key lookup maps the name to a field id through the context's header, then
 * searches this node's field id table for that id to get a child position. That position is turned
 * into a buffer offset, and inherited helpers decode the value there. All lookups depend on the
 * fields Init sets, so Init must run first.
 */
using OracleInternal.Json.Sql;
using System;

namespace OracleInternal.Json.Binary
{
    /// <summary>
    /// Lazy view of an object node; field names are resolved to field ids through the header, and
    /// the ids are searched in this node's field id table.
    /// </summary>
    class OsonAbstractObject : OsonStructure
    {
        /// <summary>
        /// Set by Init. Chooses whether GetChildPosition uses a binary or a linear search of the
        /// field id table.
        /// </summary>
        private bool m_fidSorted;
        /// <summary>
        /// Buffer position of the first field id. When the count byte equals 24, this points into
        /// the referenced node, not into this one.
        /// </summary>
        private int m_fidArrayOffset;

        /// <summary>
        /// Does not call Init, so m_fidArrayOffset and m_fidSorted keep their default values until
        /// Init is called.
        /// </summary>
        internal OsonAbstractObject(OsonContext ctx) : base(ctx)
        {
        }

        internal OsonAbstractObject(OsonContext ctx, int pos) : base(ctx)
        {
            Init(pos);
        }

        public override OracleJsonType GetOracleJsonType()
        {
            return OracleJsonType.OBJECT;
        }

        /// <summary>
        /// Returns null, rather than throwing, when the key is absent from this object.
        /// </summary>
        internal OsonAbstractArray GetJsonArrayInternal(string key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
                return null;
            return GetArrayInternal(offset);
        }

        internal OsonAbstractObject GetJsonObjectInternal(string key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
                return null;
            return GetJsonObjectInternal(offset);
        }

        internal string GetJsonString(String key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                // A missing key raises NullReferenceException here, while the overloads that take
                // a default return it.
                throw new NullReferenceException();
            }
            String s = GetStringInternal(offset);
            if (s == null)
            {
                throw new InvalidCastException();
            }
            return s;
        }

        /// <summary>
        /// Returns d both when the key is absent and when the stored value is not a string.
        /// </summary>
        internal string GetJsonString(string key, string d)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                return d;
            }
            String s = GetStringInternal(offset);
            if (s == null)
            {
                return d;
            }

            return s;
        }

        internal bool GetBoolean(string key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                throw new NullReferenceException();
            }
            // Unlike the array version, a non-boolean value returns false here instead of throwing.
            return GetBooleanInternal(offset);
        }

        /// <summary>
        /// Reads the type byte directly instead of calling GetBooleanInternal. This lets a
        /// non-boolean value fall back to d.
        /// </summary>
        internal bool GetBoolean(string key, bool d)
        {
            int offset = GetChildOffset(key);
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
        /// A value that is not an OracleJsonNumber yields d rather than an InvalidCastException.
        /// </summary>
        internal int GetInt(string key, int d)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                return d;
            }
            object v = GetValueInternal(offset);
            return v is OracleJsonNumber ? ((OracleJsonNumber)v).IntValue() : d;
        }

        /// <summary>
        /// A missing key throws NullReferenceException. A value that is not an OracleJsonNumber
        /// throws InvalidCastException at the cast.
        /// </summary>
        internal int GetInt(string key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                throw new NullReferenceException();
            }
            return ((OracleJsonNumber)GetValueInternal(offset)).IntValue();
        }

        internal bool IsNull(string key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                throw new NullReferenceException();
            }
            return IsNullInternal(offset);
        }

        /// <summary>
        /// A non-string key is rejected before any lookup. A string key is present only if it is
        /// both in the header's dictionary and in this node's field id table.
        /// </summary>
        internal bool ContainsKey(Object key)
        {
            return key is String && GetChildOffset((string)key) != -1;
        }

        /// <summary>
        /// Returns null when the key is not a string or not found, so callers cannot tell a missing
        /// key from a decoded null by this result alone.
        /// </summary>
        internal Object GetInternal(Object key)
        {
            if (!(key is String))
            {
                return null;
            }
            int offset = GetChildOffset((String)key);
            if (offset < 0)
            {
                return null;
            }
            return GetValueInternal(offset);
        }

        protected override void Init(int pos)
        {
            base.Init(pos);
            int op = m_ctx.m_osonBuffer.GetUB1(pos);
            InitChildOffseUb(op);
            m_fidArrayOffset = pos + 1;
            // Masks bits 3 and 4 of the node byte. For example, op 0x08 gives 8, so the count is
            // read as 2 bytes at pos+1 and field ids start at pos+3. With 3 children and 1-byte
            // field ids, the child offset table then starts at pos+6.
            int fsSize = op & 24;
            OsonHeader header = m_ctx.GetHeader();
            if (fsSize == 0)
            {
                m_size = m_ctx.m_osonBuffer.GetUB1(pos + 1);
                m_fidArrayOffset++;
                // Field ids come first, one per child and each NumFieldIdBytes wide, followed by
                // the child offset table.
                m_childArrayOffset = m_fidArrayOffset + (m_size * header.NumFieldIdBytes());
            }
            else if (fsSize == 8)
            {
                m_size = m_ctx.m_osonBuffer.GetUB2(pos + 1);
                m_fidArrayOffset += 2;
                m_childArrayOffset = m_fidArrayOffset + (m_size * header.NumFieldIdBytes());
            }
            else if (fsSize == 16)
            {
                m_size = m_ctx.m_osonBuffer.GetUB4int(pos + 1);
                m_fidArrayOffset += 4;
                m_childArrayOffset = m_fidArrayOffset + (m_size * header.NumFieldIdBytes());
            }
            else if (fsSize == 24)
            {
                // With 24, the node holds an offset to another object node instead of its own
                // count and field ids. That offset is 2 or 4 bytes wide, following this node's
                // child offset width, and is counted from the tree segment start.
                int treeInstanceOffset;
                if (m_childOffsetUb == 4)
                {
                    treeInstanceOffset = m_ctx.m_osonBuffer.GetUB4int(pos + 1) + header.GetTreeSegmentOffset();
                    m_childArrayOffset = pos + 1 + 4;
                }
                else
                {
                    treeInstanceOffset = m_ctx.m_osonBuffer.GetUB2(pos + 1) + header.GetTreeSegmentOffset();
                    m_childArrayOffset = pos + 1 + 2;
                }
                // The count and the field ids come from the shared node, but the child offsets
                // stay with this node.
                int treeHeader = m_ctx.m_osonBuffer.GetUB1(treeInstanceOffset) & 24;
                m_fidArrayOffset = treeInstanceOffset + 1;
                // The referenced node's count is read with the same 1, 2 or 4 byte rule as above.
                if (treeHeader == 0)
                {
                    m_size = m_ctx.m_osonBuffer.GetUB1(treeInstanceOffset + 1);
                    m_fidArrayOffset++;
                }
                else if (treeHeader == 8)
                {
                    m_size = m_ctx.m_osonBuffer.GetUB2(treeInstanceOffset + 1);
                    m_fidArrayOffset += 2;
                }
                else if (treeHeader == 16)
                {
                    m_size = m_ctx.m_osonBuffer.GetUB4int(treeInstanceOffset + 1);
                    m_fidArrayOffset += 4;
                }
                else
                {
                    // A referenced node whose own bits also equal 24 is rejected; chains of
                    // references are not followed.
                    throw new Common.IllegalStateException(String.Empty);
                }
            }
            // Binary search is allowed only when the header says fields are sorted and bit 2 of
            // this node does not mark it as unsorted.
            m_fidSorted = ((op & 4) == 0 && header.FieldsSorted());

        }

        /// <summary>
        /// Unlike the array version, fieldPos is not bounds-checked; callers pass positions found
        /// by GetChildPosition.
        /// </summary>
        protected override int GetChildOffset(int fieldPos)
        {
            OsonHeader header = m_ctx.GetHeader();
            if (header.RelativeOffsets())
            {
                if (m_childOffsetUb == 2)
                {
                    // Relative offsets are added to this node's position. The 2-byte form wraps to
                    // 16 bits; the 4-byte form is masked to 32 bits.
                    return (short)(m_ctx.m_osonBuffer.GetShort(m_childArrayOffset + (fieldPos * 2)) + (short)m_pos) & 65535;
                }
                return (int)(m_ctx.m_osonBuffer.GetInt(m_childArrayOffset + (fieldPos * 4)) + m_pos & 0xFFFFFFFFL);
            }
            if (m_childOffsetUb == 2)
            {
                // Absolute offsets are counted from the tree segment start given by the header.
                return m_ctx.m_osonBuffer.GetUB2(m_childArrayOffset + (fieldPos * 2)) + header.GetTreeSegmentOffset();
            }
            return m_ctx.m_osonBuffer.GetUB4int(m_childArrayOffset + (fieldPos * 4)) + header.GetTreeSegmentOffset();
        }

        /// <summary>
        /// Returns -1 for a key that is absent, so getters can test one value before decoding.
        /// </summary>
        protected int GetChildOffset(string key)
        {
            int index = GetChildPosition(key);
            if (index == -1)
            {
                return -1;
            }
            return GetChildOffset(index);
        }

        /// <summary>
        /// Returns the key's index within this node's field id and child offset tables, not a
        /// buffer offset. The search width follows NumFieldIdBytes: 1, 2, or any other value
        /// treated as 4.
        /// </summary>
        protected int GetChildPosition(string key)
        {
            OsonHeader header = m_ctx.GetHeader();
            // A key missing from the document's field dictionary cannot appear in any object, so
            // the table is never searched.
            int fid = header.GetFieldId(key);
            if (fid == -1)
            {
                return -1;
            }
            // Skip field header byte(node typ).
            m_ctx.m_osonBuffer.Position(m_pos + 1);
            int result;
            if (header.NumFieldIdBytes() == 1)
            {
                if (m_fidSorted)
                {
                    result = m_ctx.m_osonBuffer.BinarySearchUb1(m_fidArrayOffset, m_size, fid);
                }
                else
                {
                    result = m_ctx.m_osonBuffer.LinearSearchUb1(m_fidArrayOffset, m_size, fid);
                }
            }
            else if (header.NumFieldIdBytes() == 2)
            {
                if (m_fidSorted)
                {
                    result = m_ctx.m_osonBuffer.BinarySearchUb2(m_fidArrayOffset, m_size, fid);
                }
                else
                {
                    result = m_ctx.m_osonBuffer.LinearSearchUb2(m_fidArrayOffset, m_size, fid);
                }
            }
            else
            {
                if (m_fidSorted)
                {
                    result = m_ctx.m_osonBuffer.BinarySearchUb4(m_fidArrayOffset, m_size, fid);
                }
                else
                {
                    result = m_ctx.m_osonBuffer.LinearSearchUb4(m_fidArrayOffset, m_size, fid);
                }
            }
            // Any negative search result is turned into -1, which the callers check for.
            if (result < 0)
            {
                return -1;
            }
            return result;
        }

        /// <summary>
        /// child is not bounds-checked. The field id is read at m_fidArrayOffset plus child times
        /// the id width. For example, with 2-byte ids, child 3 reads at m_fidArrayOffset+6.
        /// </summary>
        internal string GetFieldName(int child)
        {
            int fid;
            OsonHeader header = m_ctx.GetHeader();
            if (header.NumFieldIdBytes() == 1)
            {
                fid = m_ctx.m_osonBuffer.GetUB1(m_fidArrayOffset + child);
            }
            else if (header.NumFieldIdBytes() == 2)
            {
                fid = m_ctx.m_osonBuffer.GetUB2(m_fidArrayOffset + (child * 2));
            }
            else
            {
                fid = m_ctx.m_osonBuffer.GetUB4int(m_fidArrayOffset + (child * 4));
            }
            // Field ids are 1-based, but the header's name list is 0-based.
            return header.GetFieldName(fid - 1);
        }
    }
}
