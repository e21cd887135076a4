/*
 * Presents a JSON object stored in an encoded buffer as a read-only dictionary from string to
 * OracleJsonValue. Each read turns the key into a child offset with GetChildOffset and then
 * decodes the value at that offset with GetValueInternal. The typed getters come in pairs. The
 * one-argument form throws NullReferenceException for a missing key and casts the decoded value
 * directly. The form with a default returns that default for a missing key or a value of the wrong
 * type. Every mutating member goes through CreateNotModifiable, while iteration either yields
 * fresh pairs by child index or walks a single cursor, m_iter, that is shared by the object's own
 * IEnumerator members.
 */
using static OracleInternal.Json.Sql.OracleJsonNumber;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using OracleInternal.Json.Common;
using OracleInternal.Json.Sql;
using System.Numerics;
using OracleInternal.Json.Common.Sql;

namespace OracleInternal.Json.Binary
{
    /// <summary>
    /// Read-only object view over an encoded buffer; every change throws, and the object also
    /// implements an enumerator.
    /// </summary>
    internal class OsonObject : OsonAbstractObject, IOracleJsonObject, IDictionary<string, OracleJsonValue>, IEnumerator<KeyValuePair<string, OracleJsonValue>>
    {

        /// <summary>
        /// Cursor for the object's own IEnumerator members: -1 means before the first child, and
        /// MoveNext advances it to at most m_size - 1.
        /// </summary>
        private int m_iter = -1;

        internal OsonObject(OsonContext ctx, int pos) : base(ctx)
        {
            Init(pos);
        }

        /// <summary>
        /// The indexer getter routes here, so this[key] takes on GetInternal's handling of a
        /// missing key.
        /// </summary>
        internal OracleJsonValue Get(object key)
        {
            return (OracleJsonValue)GetInternal(key);
        }

        public override string ToJsonString()
        {
            // Writes this object as text through OracleJsonSerializer into an in-memory
            // StringWriter, and returns the accumulated string only after the serializer has been
            // closed.
            TextWriter w = new StringWriter();

            OracleJsonSerializer s = new OracleJsonSerializer(w);
            s.Write((OracleJsonValue)this);
            s.Close();

            return w.ToString();
        }

        internal byte[] GetBytes(string key)
        {
            // A result of -1 from GetChildOffset marks an absent key, and every getter below
            // checks for it before decoding anything.
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                // A missing key throws, unlike the overloads that take a default.
                throw new NullReferenceException();
            }
            // The direct cast means a value of any other type throws InvalidCastException instead
            // of returning something.
            return ((OracleJsonBinary)GetValueInternal(offset)).GetBytes();
        }

        internal byte[] GetBytes(string key, byte[] d)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
              return d;
            }
            OracleJsonValue val = (OracleJsonValue)GetValueInternal(offset);
            // Returns the default when the value is not binary, instead of failing on a cast.
            if (val.GetOracleJsonType() != OracleJsonType.BINARY)
            {
                return d;
            }
            return val.AsJsonBinary().GetBytes();
        }

        internal double GetDouble(string key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                throw new NullReferenceException();
            }
            // Unlike GetDouble(key, d), a value that is not a number fails here on the cast with
            // InvalidCastException.
            return ((OracleJsonNumber)GetValueInternal(offset)).DoubleValue();
        }

        internal double GetDouble(string key, double d)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                return d;
            }
            // A non-numeric value gives the default rather than throwing.
            OracleJsonNumber val = GetNumeric(offset);
            if (val != null)
            {
                return val.DoubleValue();
            }
            return d;
        }

        /// <summary>
        /// Turns any value that is not a number into null, which the default-taking getters read as
        /// their cue to fall back. For example, if "k" holds a string, GetLong("k", 5) returns 5.
        /// </summary>
        private OracleJsonNumber GetNumeric(int childOffset)
        {
            object value = GetValueInternal(childOffset);
            if (!(value is OracleJsonNumber))
            {
                return null;
            }
            return (OracleJsonNumber)value;
        }

        internal long GetLong(string key, long d)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                return d;
            }
            OracleJsonNumber val = GetNumeric(offset);
            if (val != null)
            {
                return val.LongValue();
            }
            return d;
        }

        internal decimal GetBigDecimal(string key, decimal d)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                return d;
            }
            OracleJsonNumber val = GetNumeric(offset);
            if (val != null)
            {
                return val.BigDecimalValue();
            }
            return d;
        }

        internal long GetLong(string key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                throw new NullReferenceException();
            }
            // A value that is not a number throws InvalidCastException here, while GetLong(key, d)
            // would return its default.
            return ((OracleJsonNumber)GetValueInternal(offset)).LongValue();
        }

        internal decimal GetBigDecimal(string key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                throw new NullReferenceException();
            }
            // The same cast rule applies as in GetLong(key): only OracleJsonNumber values pass.
            return ((OracleJsonNumber)GetValueInternal(offset)).BigDecimalValue();
        }

        internal DateTime GetDateTime(string key)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                throw new NullReferenceException();
            }
            OracleJsonValue datetime = (OracleJsonValue)GetValueInternal(offset);
            if (datetime.GetOracleJsonType() == OracleJsonType.DATE)
            {
                return ((OracleJsonDate)datetime).GetDateTime();
            }
            // Any value that is not a DATE is cast as a timestamp, so other types throw
            // InvalidCastException.
            return ((OracleJsonTimestamp)datetime).GetDateTime();
        }

        /// <summary>
        /// Only DATE and TIMESTAMP values are converted, so a string or number stored under the key
        /// yields defaultValue rather than an exception.
        /// </summary>
        internal DateTime GetDateTime(string key, DateTime defaultValue)
        {
            int offset = GetChildOffset(key);
            if (offset == -1)
            {
                return defaultValue;
            }
            OracleJsonValue value = (OracleJsonValue)GetValueInternal(offset);
            if (value.GetOracleJsonType() == OracleJsonType.DATE)
            {
                return ((OracleJsonDate)value).GetDateTime();
            }
            else if (value.GetOracleJsonType() == OracleJsonType.TIMESTAMP)
            {
                return ((OracleJsonTimestamp)value).GetDateTime();
            }
            return defaultValue;
        }

        /// <summary>
        /// Every Put and PutNull overload, like Remove below, throws through CreateNotModifiable
        /// without looking at its arguments.
        /// </summary>
        internal OracleJsonValue Put(string name, string value)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue Put(string name, int value)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue Put(string name, long value)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue PPt(string name, decimal value)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue Put(string name, double value)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue Put(string name, bool value)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue PutNull(string name)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue Put(string name, DateTime defaultValue)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue Put(string name, byte[] values)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue Put(string key, OracleJsonValue value)
        {
            throw CreateNotModifiable();
        }

        internal OracleJsonValue Remove(object key)
        {
            throw CreateNotModifiable();
        }

        private NotSupportedException CreateNotModifiable()
        {
            // Throws itself, so the throw in each caller is never reached.
            throw OracleJsonExceptions.OBJ_NOT_MUTABLE.Create(OracleJsonExceptions.ORACLE_FACTORY);
        }

        /// <summary>
        /// The child count from the base class, which also bounds both ways of iterating.
        /// </summary>
        public int Count => m_size;

        /// <summary>
        /// Reports false, yet every change method throws.
        /// </summary>
        public bool IsReadOnly => false;

        public void Add(string key, OracleJsonValue item)
        {
            throw CreateNotModifiable();
        }

        public void Clear()
        {
            throw CreateNotModifiable();
        }

        public bool ContainsKey(string key)
        {
            // A null key gives false instead of throwing.
            return key != null && GetChildOffset(key) != -1;
        }

        public bool TryGetValue(string key, out OracleJsonValue value)
        {
            // A null from GetInternal is reported as a missing key, with value set to null and
            // false returned.
            OracleJsonValue val = (OracleJsonValue)GetInternal(key);
            if (val != null)
            {
                value = val;
                return true;
            }
            value = null;
            return false;
        }

        public void CopyTo(KeyValuePair<string, OracleJsonValue>[] array, int arrayIndex)
        {
            throw CreateNotModifiable();
        }

        public bool Remove(string key)
        {
            throw CreateNotModifiable();
        }

        public OracleJsonValue this[string key]
        {
            get { return Get(key); }
            // Assigning through the indexer throws, while reading goes through Get.
            set { throw CreateNotModifiable(); }
        }

        /// <summary>
        /// Listing Keys or Values throws; enumerate the object itself instead.
        /// </summary>
        public ICollection<string> Keys => throw CreateNotModifiable();

        public ICollection<OracleJsonValue> Values => throw CreateNotModifiable();

        public void Add(KeyValuePair<string, OracleJsonValue> item)
        {
            throw CreateNotModifiable();
        }

        public bool Remove(KeyValuePair<string, OracleJsonValue> item)
        {
            throw CreateNotModifiable();
        }

        /// <summary>
        /// Contains throws as well even though it only reads; ContainsKey or TryGetValue are the
        /// lookups that work.
        /// </summary>
        public bool Contains(KeyValuePair<string, OracleJsonValue> item)
        {
            throw CreateNotModifiable();
        }

        IEnumerator<KeyValuePair<string, OracleJsonValue>> IEnumerable<KeyValuePair<string, OracleJsonValue>>.GetEnumerator()
        {
            // Each call yields its own cursor, so nested or repeated loops are independent.
            for (int i = 0; i < m_size; i++)
            {
                // Name and value are both fetched by child index and the value is decoded on each
                // step, so pairs follow the stored child order.
                yield return new KeyValuePair<string, OracleJsonValue>(GetFieldName(i), (OracleJsonValue)GetValueInternal(GetChildOffset(i)));
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<string, OracleJsonValue>>)this).GetEnumerator();
        }

        public KeyValuePair<string, OracleJsonValue> Current
        {
            get
            {
                // Valid only after MoveNext has returned true; m_iter is the child index.
                string curFieldName = GetFieldName(m_iter);
                OracleJsonValue curJsonValue = (OracleJsonValue)GetValueInternal(GetChildOffset(m_iter));
                return new KeyValuePair<string, OracleJsonValue>(curFieldName, curJsonValue);
            }
        }

        object IEnumerator.Current
        {
            get
            {
                // Builds the same pair as the generic Current, returned boxed as object.
                string curFieldName = GetFieldName(m_iter);
                OracleJsonValue curJsonValue = (OracleJsonValue)GetValueInternal(GetChildOffset(m_iter));
                return new KeyValuePair<string, OracleJsonValue>(curFieldName, curJsonValue);
            }
        }

        /// <summary>
        /// Nothing is held, so there is nothing to release; m_iter is left as it was, so a later
        /// MoveNext carries on from there.
        /// </summary>
        public void Dispose()
        {
        }

        public bool MoveNext()
        {
            // Moves the cursor through indexes 0 to m_size - 1; an empty object returns false at
            // once.
            if (m_iter < m_size - 1)
            {
                // With m_size 3, starting from -1 the first three calls return true with m_iter at
                // 0, 1 and 2, and the fourth returns false leaving m_iter at 2.
                m_iter++;
                return true;
            }
            else
            {
                return false;
            }
        }

        public void Reset()
        {
            // Needed before the object can be walked again through MoveNext, since an exhausted
            // cursor keeps returning false.
            m_iter = -1;
        }
    }
}
