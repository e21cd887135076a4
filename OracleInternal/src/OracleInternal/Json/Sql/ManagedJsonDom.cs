/*
 * OracleJsonObject is a mutable JSON object backed by a Dictionary<string, OracleJsonValue>. It is
 * used through IDictionary members and through internal typed getters and Put overloads. Put wraps
 * CLR values in JSON value types and inserts them with Dictionary.Add. The typed getters read the
 * dictionary with its indexer, so a missing key throws KeyNotFoundException, while the public
 * indexer returns null. ToJsonString turns the whole object into text through OracleJsonSerializer
 * and a StringWriter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using OracleInternal.Json.Binary;
using OracleInternal.Json.Common;
#pragma warning disable CS1591

namespace OracleInternal.Json.Sql {
    /// <summary>
    /// Base class for other Json structures
    /// </summary>
    class OracleJsonStructure : OracleJsonValue, IOracleJsonStructure {
    }

    /// <summary>
    /// Extends json value to represent an object of key value pairs
    /// </summary>
    class OracleJsonObject : OracleJsonStructure, IOracleJsonObject, IDictionary<string, OracleJsonValue> {
        internal Dictionary<string, OracleJsonValue> m_map = new Dictionary<string, OracleJsonValue>();

        internal OracleJsonObject() {
            m_map = new Dictionary<string, OracleJsonValue>();
        }

        /// <summary>
        /// Nested arrays and objects are copied recursively through their copy constructors. All
        /// other values are shared with the source by reference. A null value in the source throws
        /// when its type is read.
        /// </summary>
        internal OracleJsonObject(IOracleJsonObject other) {
            m_map = new Dictionary<string, OracleJsonValue>();
            foreach (KeyValuePair<string, OracleJsonValue> e in other) {
                string key = e.Key;
                OracleJsonValue value = e.Value;
                switch (value.GetOracleJsonType()) {
                    case OracleJsonType.ARRAY:
                        m_map.Add(key, new OracleJsonArray(value.AsJsonArray()));
                        break;
                    case OracleJsonType.OBJECT:
                        m_map.Add(key, new OracleJsonObject(value.AsJsonObject()));
                        break;
                    default:
                        m_map.Add(key, value);
                        break;
                }
            }
        }

        // IDictionary methods.

        public int Count => m_map.Count;

        public bool IsReadOnly => false;

        public void Add(KeyValuePair<string, OracleJsonValue> item) {
            m_map.Add(item.Key, item.Value);
        }

        public void Clear() {
            m_map.Clear();
        }

        /// <summary>
        /// Only the key is compared. ("a", x) counts as contained whenever "a" is present, whatever
        /// x is.
        /// </summary>
        public bool Contains(KeyValuePair<string, OracleJsonValue> item) {
            return m_map.ContainsKey(item.Key);
        }

        /// <summary>
        /// Copies pairs until the array is full. Pairs that do not fit are dropped and no exception
        /// is thrown.
        /// </summary>
        public void CopyTo(KeyValuePair<string, OracleJsonValue>[] array, int arrayIndex) {
            foreach (KeyValuePair<string, OracleJsonValue> p in m_map) {
                if (arrayIndex >= array.Length) break;
                array[arrayIndex++] = p;
            }
        }

        /// <summary>
        /// Removes by key alone and ignores the value in item.
        /// </summary>
        public bool Remove(KeyValuePair<string, OracleJsonValue> item) {
            return m_map.Remove(item.Key);
        }

        public bool Remove(string key) {
            return m_map.Remove(key);
        }

        /// <summary>
        /// Reading a missing key gives null instead of throwing. The setter adds or overwrites and,
        /// unlike Put, stores null without complaint.
        /// </summary>
        public OracleJsonValue? this[string key] {
            get {
                if(m_map.ContainsKey(key)) {
                    return m_map[key];
                } else {
                    return null;
                }
            }
            set { m_map[key] = value; }
        }

        public ICollection<string> Keys => m_map.Keys;

        public ICollection<OracleJsonValue> Values => m_map.Values;

        public void Add(string key, OracleJsonValue value) { m_map.Add(key, value); }
        public bool ContainsKey(string key) { return m_map.ContainsKey(key); }
        public bool Remove1(string key) { return m_map.Remove(key); }
        public bool TryGetValue(string key, out OracleJsonValue value) { 
            return m_map.TryGetValue(key, out value); }

        // IEnumerable methods. 

        IEnumerator<KeyValuePair<string, OracleJsonValue>> IEnumerable<KeyValuePair<string, OracleJsonValue>>.GetEnumerator() {
            return ((IEnumerable<KeyValuePair<string, OracleJsonValue>>)m_map).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return ((IEnumerable)m_map).GetEnumerator();
        }

        // Override

        public override OracleJsonType GetOracleJsonType() {
            return OracleJsonType.OBJECT;
        }

        /// <summary>
        /// Raised explicitly so that a null value is never stored through Put or PutAll.
        /// </summary>
        void CheckNull(OracleJsonValue v) {
            if(v == null) throw new NullReferenceException();
        }

        // Passthrough to the underlying
        internal int Size() { return m_map.Count; }
        internal bool IsEmpty() { return m_map.Count == 0;  }
        /// <summary>
        /// Unlike the public indexer, this throws KeyNotFoundException for a missing key.
        /// </summary>
        internal OracleJsonValue? Get(string key) { return m_map[key]; }
        /// <summary>
        /// Because Dictionary.Add is used, an existing key throws ArgumentException instead of
        /// being replaced. The stored value is returned.
        /// </summary>
        internal OracleJsonValue Put(string key, OracleJsonValue value) {
            CheckNull(value);
            m_map.Add(key, value);
            return value;
        }    
        /// <summary>
        /// Pairs are added one at a time. If a null value or a duplicate key throws partway
        /// through, the pairs added before it stay in the object.
        /// </summary>
        internal void PutAll(Dictionary<string, OracleJsonValue> m) {
            foreach (KeyValuePair<string, OracleJsonValue> p in m) {
                CheckNull(p.Value);
                m_map.Add(p.Key, p.Value);
            }
        }

        internal string? GetJsonString(string name) {
            return m_map[name].AsJsonString().GetJsonString();
        }

        /// <summary>
        /// The key must be present. The default is returned when the stored value is null or is not
        /// a STRING.
        /// </summary>
        internal string? GetJsonString(string name, string defaultValue) {
            OracleJsonValue? v = m_map[name];
            if(v != null && v.GetOracleJsonType() == OracleJsonType.STRING) {
                return v.AsJsonString().GetJsonString();
            } else {
                return defaultValue;
            }
        }

        internal int GetInt(string name) { 
            // The cast throws InvalidCastException when the value is not an OracleJsonNumber.
            return ((OracleJsonNumber)m_map[name]).IntValue();
        }

        internal int GetInt(string name, int defaultValue) {
            OracleJsonValue v = m_map[name];
            if(v is OracleJsonNumber) {
                return ((OracleJsonNumber)v).IntValue();
            } else {
                return defaultValue;
            }
        }

        internal double GetDouble(string name) {
            return ((OracleJsonNumber)m_map[name]).DoubleValue();
        }

        internal long GetLong(string key) {
            return ((OracleJsonNumber)m_map[key]).LongValue();
        }

        internal decimal GetBigDecimal(string key) {
            return ((OracleJsonNumber)m_map[key]).BigDecimalValue();
        }

        internal double GetDouble(string name, double defaultValue) {
            OracleJsonValue v = m_map[name];
            if(v is OracleJsonNumber) {
                return ((OracleJsonNumber)v).DoubleValue();
            } else {
                return defaultValue;
            }
        }

        internal long GetLong(string key, long defaultValue) {
            OracleJsonValue v = m_map[key];
            if(v is OracleJsonNumber) {
                return ((OracleJsonNumber)v).LongValue();
            } else {
                return defaultValue;
            }
        }

        internal decimal GetBigDecimal(string key, decimal defaultValue) {
            OracleJsonValue v = m_map[key];
            if(v is OracleJsonNumber) {
                return ((OracleJsonNumber)v).BigDecimalValue();
            } else {
                return defaultValue;
            }
        }

        /// <summary>
        /// Only the shared TRUE and FALSE values convert; any other value throws
        /// InvalidCastException.
        /// </summary>
        internal bool GetBoolean(string name) {
            OracleJsonValue v = m_map[name];
            if(v == OracleJsonValue.TRUE) return true;
            if(v == OracleJsonValue.FALSE) return false;
            throw new InvalidCastException();
        }

        /// <summary>
        /// The default covers a stored null and any non-boolean value, but a missing key still
        /// throws.
        /// </summary>
        internal bool GetBoolean(string name, bool defaultValue) {
            OracleJsonValue v = m_map[name];
            if(v == null) return defaultValue;
            if(v == OracleJsonValue.TRUE) return true;
            if(v == OracleJsonValue.FALSE) return false;
            return defaultValue;
        }

        /// <summary>
        /// True only for the shared NULL value. A missing key throws instead of returning false.
        /// </summary>
        internal bool IsNull(string name) { 
            return m_map[name] == OracleJsonValue.NULL;
        }

        internal DateTime GetDateTime(string name) {
            OracleJsonValue? value = m_map[name];
            // A DATE value goes through AsJsonDate; every other type is treated as a timestamp.
            if(value.GetOracleJsonType() == OracleJsonType.DATE) {
                return value.AsJsonDate().GetDateTime();
            } else
                return value.AsJsonTimestamp().GetDateTime();
        }

        /// <summary>
        /// DATE and TIMESTAMP convert; a stored null or any other type gives the default.
        /// </summary>
        internal DateTime GetDateTime(string name, DateTime defaultValue) { 
            OracleJsonValue? value = m_map[name];
            if(value == null) return defaultValue;
            if(value.GetOracleJsonType() == OracleJsonType.DATE) {
                return value.AsJsonDate().GetDateTime();
            } else if(value.GetOracleJsonType() == OracleJsonType.TIMESTAMP) {
                return value.AsJsonTimestamp().GetDateTime();
            } else {
                return defaultValue;
            }
        }

        internal OracleJsonObject? GetObject(string name) { 
            return (OracleJsonObject)m_map[name].AsJsonObject(); 
        }
        internal OracleJsonArray? GetArray(string name) {
            return (OracleJsonArray)m_map[name].AsJsonArray();
        }
        internal byte[]? GetBytes(string name) { 
            return this.Get(name).AsJsonBinary().GetBytes();
        }

        internal byte[] GetBytes(string name, byte[] defaultValue) { 
            OracleJsonValue? value = m_map[name];
            if(value == null) return defaultValue;
            if (value.GetOracleJsonType() == OracleJsonType.BINARY) {
                return value.AsJsonBinary().GetBytes();
            } else {
                return defaultValue;
            }
        }
        internal OracleJsonValue Put(string name, byte[] value) {
            return this.Put(name, new OracleJsonBinary(value, false));
        }

        internal OracleJsonValue Put(string name, string value) {
            // The string is copied into a new char array. A null string throws
            // NullReferenceException here.
            return this.Put(name, new OracleJsonString(value.ToCharArray()));
        }

        internal OracleJsonValue Put(string name, int value) {
            // int, long and decimal are all stored as OracleJsonDecimal; only double becomes
            // OracleJsonDouble.
            return this.Put(name, new OracleJsonDecimal(value));
        }

        internal OracleJsonValue Put(string name, long value) {
            return this.Put(name, new OracleJsonDecimal(value));
        }

        internal OracleJsonValue Put(string name, decimal value) {
            return this.Put(name, new OracleJsonDecimal(value));
        }

        internal OracleJsonValue Put(string name, double value) {
            return this.Put(name, new OracleJsonDouble(value));
        }

        internal OracleJsonValue Put(string name, bool value) {
            // Uses the shared TRUE and FALSE instances, which are the only values GetBoolean
            // recognizes.
            return this.Put(name, value ? TRUE : FALSE);
        }

        internal OracleJsonValue PutNull(string name) { 
            return this.Put(name, OracleJsonValue.NULL);
        }

        internal OracleJsonValue Put(string name, DateTime value) {
            // Stored as an OracleJsonTimestamp, whose constructor converts the value to UTC before
            // encoding it.
            return this.Put(name, new OracleJsonTimestamp(value));
        }

        // Serialization.

        public override string ToJsonString() {
            // The serializer writes into this StringWriter and is closed before the text is read
            // back.
            StringWriter writer = new StringWriter();
            OracleJsonSerializer serializer = new OracleJsonSerializer(writer);
            serializer.Write(this);
            serializer.Close();
            return writer.ToString();
        }
    }
}
