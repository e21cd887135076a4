using System;
using System.Collections.Generic;
using System.Text;
using System.Numerics;
using System.Text.Encodings.Web;
using OracleInternal.Json.Common;
using OracleInternal.Json.Binary;
using System.Collections;

namespace OracleInternal.Json.Sql
{
  internal class OracleJsonArray : OracleJsonValue, IOracleJsonArray
  {

    private List<OracleJsonValue> m_list;

    internal OracleJsonArray()
    {
      m_list = new List<OracleJsonValue>();
    }
    /// <summary>
    /// Deep-copies nested arrays and objects so edits to the copy do not reach the source. Scalar
    /// values are shared by reference.
    /// </summary>
    internal OracleJsonArray(IOracleJsonArray other)
    {     
      m_list = new List<OracleJsonValue>();  
      foreach (OracleJsonValue iter in other)
      {
        switch (iter.GetOracleJsonType())
        {
          case OracleJsonType.ARRAY:
            m_list.Add(new OracleJsonArray(iter.AsJsonArray()));
            break;
          case OracleJsonType.OBJECT:
            m_list.Add(new OracleJsonObject(iter.AsJsonObject()));
            break;
          default:
            m_list.Add(iter);
            break;
        }
      }
  }

    /// <summary>
    /// Returns OracleJsonType.ARRAY.
    /// </summary>
    public override OracleJsonType GetOracleJsonType()
    {
      return OracleJsonType.ARRAY;
    }

    /// <summary>
    /// Returns the size of this array.
    /// </summary>
    /// <returns>the size of the array</returns>
    public int Count => m_list.Count;

    /// <summary>
    /// returns array is readonly or not
    /// </summary>
    /// <returns>bool</returns>
    public bool IsReadOnly { get => false; }

    /// <summary>
    /// get or set element in the array with given index
    /// </summary>
    /// <param name="index">index</param>
    /// <returns>OracleJsonValue</returns>
    public OracleJsonValue this[int index]
    {
      get => m_list[index];
      set => m_list[index] = value;
    }

    /// <summary>
    /// return the index of the specified element in the array
    /// </summary>
    /// <param name="item">OracleJsonValue</param>
    /// <returns>the index of the given element in the array</returns>
    public int IndexOf(OracleJsonValue item)
    {
      return m_list.IndexOf(item);
    }

    /// <summary>
    /// insert the given OracleJsonValue into the specified index
    /// </summary>
    /// <param name="index">index</param>
    /// <param name="item">OracleJsonValue</param>
    public void Insert(int index, OracleJsonValue item)
    {
      m_list.Insert(index, item);
    }

    /// <summary>
    /// remove the element located at the specified index
    /// </summary>
    /// <param name="index">index</param>
    public void RemoveAt(int index)
    {
      m_list.RemoveAt(index);
    }

    /// <summary>
    /// remove the specified element in the array
    /// </summary>
    /// <param name="item">OracleJsonValue</param>
    /// <returns>bool</returns>
    public bool Remove(OracleJsonValue item)
    {
      return (m_list.Remove(item));
    }

    /// <summary>
    /// Append the specified element to the end of this array
    /// </summary>
    /// <param name="item">OracleJsonValue</param>
    public void Add(OracleJsonValue item)
    {
      // Only this overload, AddAll and Add(int, value) reject a null element. The indexer setter
      // and Insert accept null.
      CheckNull(item);
      m_list.Add(item);
    }

    /// <summary>
    /// returns the array contains the given element or not
    /// </summary>
    /// <param name="item">OracleJsonValue</param>
    /// <returns>bool</returns>
    public bool Contains(OracleJsonValue item)
    {
      return m_list.Contains(item);
    }

    /// <summary>
    /// Copies the array into a new array
    /// </summary>
    /// <param name="array"></param>
    /// <param name="arrayIndex"></param>
    public void CopyTo(OracleJsonValue[] array, int arrayIndex)
    {
      m_list.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Global version of this method return an enumerator that iterates
    /// through the collecion
    /// </summary>
    /// <returns>an Enumerator</returns>
    System.Collections.Generic.IEnumerator<OracleJsonValue> System.Collections.Generic.IEnumerable<OracleJsonValue>.GetEnumerator()
    {
      return m_list.GetEnumerator();
    }

    /// <summary>
    /// Global version of this method return an enumerator that iterates
    /// through the collecion
    /// </summary>
    /// <returns>an Enumerator</returns>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    { 
      return m_list.GetEnumerator();
    }

    /// <summary>
    /// Return True if the array is empty
    /// </summary>
    /// <returns>bool (TRUE/FALSE)</returns>
    public bool IsEmpty()
    {
      return m_list.Count == 0;
    }

    /// <summary>
    /// Returns Iterator over the specified array.
    /// </summary>
    /// <returns></returns>
    public List<OracleJsonValue>.Enumerator Iterator()
    {
      return m_list.GetEnumerator();
    }

    /// <summary>
    /// Convert the array to an Object[]
    /// </summary>
    /// <returns>an Object[]</returns>
    public object[] ToArray()
    {
      object[] ret = m_list.ToArray();
      return ret;
    }

    /// <summary>
    /// Removes all of the elements from this array.
    /// </summary>
    public void Clear()
    {
      m_list.Clear();
    }

    /// <summary>
    /// index 0 returns first eleement
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public OracleJsonValue Get(int index)
    {
      return m_list[index];
    }

    /// <summary>
    /// Returns the index of the specified element in this array.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    public int IndexOf(object o)
    {
      return m_list.IndexOf((OracleJsonValue)o);
    }

    /// <summary>
    /// Returns the index within this array of the last occurrence
	  ///  of the      specified element. 
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    internal int LastIndexOf(object o)
    {
      return m_list.LastIndexOf((OracleJsonValue)o);
    }

    // The getters of this class automatically perform type-checking and
    // conversions when possible.

    /// <summary>
    /// Get string
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    internal string GetString(int index)
    {
      return m_list[index].AsJsonString().GetJsonString();
    }

    /// <summary>
    /// Retrieves an element from the array, which is converted to the int type 
    /// if necessary.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    internal int GetInt(int index)
    {
      OracleJsonValue elem = m_list[index];
      // The cast throws InvalidCastException for non-numeric elements. Fractions are truncated
      // toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
      return ((OracleJsonNumber)elem).IntValue();
    }

    /// <summary>
    /// Retrieves an element from the array, which is converted to the double type
    /// if necessary.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    internal double GetDouble(int index)
    {
      OracleJsonValue elem = m_list[index];
      // A decimal element is converted through BigDecimalValue, so it may lose precision.
      return ((OracleJsonNumber)elem).DoubleValue();
    }

    /// <summary>
    /// Retrieves an element from the array, which is converted to the decimal type
    /// if necessary.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    internal decimal GetBigDecimal(int index)
    {
      OracleJsonValue elem = m_list[index];
      return ((OracleJsonNumber)elem).BigDecimalValue();
    }

    /// <summary>
    /// Retrieves an element from the array, which is converted to the long type 
    /// if necessary.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    internal long GetLong(int index)
    {
      OracleJsonValue elem = m_list[index];
      return ((OracleJsonNumber)elem).LongValue();
    }

    /// <summary>
    /// Retrieves an element from the array, which is converted to the boolean type 
    /// if necessary.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    internal bool GetBoolean(int index)
    {
      OracleJsonValue elem = m_list[index];
      // TRUE and FALSE are shared singletons. Equals is not overridden in OracleJsonValue, so this
      // compares references.
      if (elem.Equals(OracleJsonValue.TRUE))
      {
        return true;
      }
      else if (elem.Equals(OracleJsonValue.FALSE))
      {
        return false;
      }
      else
      {
        // Only the two boolean singletons are accepted. A string "true" or a number still throws.
        throw new InvalidCastException();
      }
    }

    /// <summary>
    /// Retrieves an element from the array, which is converted to the JsonObject type 
    /// if necessary.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    internal OracleJsonObject GetObject(int index)
    {
      return (OracleJsonObject)m_list[index].AsJsonObject();
    }

    /// <summary>
    /// Retrieves an element from the array, which is converted to the JsonArray type 
    /// if necessary.
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    internal OracleJsonArray GetArray(int index)
    {
      return (OracleJsonArray)m_list[index].AsJsonArray();
    }

    /// <summary>
    /// Check the element at the given position is null or not
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    internal bool IsNull(int index)
    {
      return OracleJsonValue.NULL.Equals(m_list[index]);
    }

    /// <summary>
    /// Returns the element in the specified position as an Instant object.
    /// </summary>
    /// <param name="index"></param>
    /// <returns>an Instant object (DateTime)</returns>
    internal DateTime GetInstant(int index)
    {
      OracleJsonValue elem = m_list[index];
      // Accepts both DATE and TIMESTAMP elements. Any other type throws InvalidCastException from
      // the cast.
      if (elem.GetOracleJsonType() == OracleJsonType.DATE)
      {
        return elem.AsJsonDate().GetDateTime();
      }

      return elem.AsJsonTimestamp().GetDateTime();
    }

    /// <summary>
    /// Returns the bytes held in the binary value at the given index. 
    /// </summary>
    /// <param name="index">The index of the binary value in the array</param>
    /// <returns>The bytes in the value at the given index.</returns>
    internal byte[] GetBytes(int index)
    {
      return m_list[index].AsJsonBinary().GetBytes();
    }

    /// <summary>
    /// Create sub list
    /// </summary>
    /// <param name="fromIndex"></param>
    /// <param name="toIndex"></param>
    /// <returns></returns>
    internal OracleJsonArray SubList(int fromIndex, int toIndex)
    {
      OracleJsonArray jarray = new OracleJsonArray();
      // The range is half-open. fromIndex is included and toIndex is excluded, so (1, 3) copies
      // elements 1 and 2. Elements are shared, not copied.
      for (int i = fromIndex; i < toIndex; ++i)
      {
        jarray.Add(Get(i));
      }
      return jarray;
    }

    /// <summary>
    /// Append the specified element to the end of this array.
    /// </summary>
    /// <param name="value"></param>
    internal void Add(double value)
    {
      m_list.Add(new OracleJsonDouble(value));
    }

    /// <summary>
    /// Append the second element to the end of this array.
    /// </summary>
    /// <param name="value"></param>
    internal void Add(long value)
    {
      // A long is stored as an OracleJsonDecimal tagged LONG, not as a separate long value type.
      m_list.Add(new OracleJsonDecimal(value));
    }

    /// <summary>
    /// Append the specified element to the end of this array
    /// </summary>
    /// <param name="value"></param>
    internal void Add(decimal value)
    {
      m_list.Add(new OracleJsonDecimal(value));
    }

    /// <summary>
    /// Append the specified element to the end of this array
    /// </summary>
    /// <param name="value"></param>
    internal void Add(bool value)
    {
      m_list.Add(value ? OracleJsonValue.TRUE : OracleJsonValue.FALSE);
    }

    /// <summary>
    /// Append the specified element to the end of this array
    /// </summary>
    /// <param name="value"></param>
    internal void Add(string value)
    {
      // A null string throws NullReferenceException on ToCharArray.
      m_list.Add(new OracleJsonString(value.ToCharArray()));
    }

    /// <summary>
    /// Append the specified element to the end of this array
    /// </summary>
    /// <param name="value"></param>
    internal void Add(int value)
    {
      m_list.Add(new OracleJsonDecimal(value));
    }

    /// <summary>
    /// Appends all of the objects in the specified collection to the end of this array, in 
    /// the order that they are returned by the specified collection's iterator
    /// </summary>
    /// <param name="c"></param>
    /// <returns>return FALSE if the specified collection is empty</returns>
    internal bool AddAll(List<OracleJsonValue> c)
    {
      foreach (OracleJsonValue iter in c)
      {
        CheckNull(iter);
        m_list.Add(iter);
      }

      // The result reflects only whether c was non-empty. Elements already added stay added if a
      // later null throws.
      return c.Count > 0;
    }

    /// <summary>
    /// Sets the element at the specified position of the array to the specified element. 
    /// TRUE or FALSE to the specified value.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    /// <returns>The new value at the given position.</returns>
    internal OracleJsonValue Set(int index, bool value)
    {
      return (m_list[index] = value ? OracleJsonValue.TRUE : OracleJsonValue.FALSE);
    }

    /// <summary>
    /// Inserts the specified element at the specified position in this array
    /// </summary>
    /// <param name="index"></param>
    /// <param name="element"></param>
    internal void Add(int index, OracleJsonValue element)
    {
      CheckNull(element);

      // The index may range from 0 to Count, or ArgumentOutOfRangeException is thrown.
      m_list.Insert(index, element);
    }

    private void CheckNull(OracleJsonValue element)
    {
      if (element == null)
      {
        throw new NullReferenceException();
      }
    }

    /// <summary>
    /// Removes the element at the specified position in this array.
    /// </summary>
    /// <param name="index"></param>
    /// <returns>the element at the given position</returns>
    internal OracleJsonValue Remove(int index)
    {
      // Elements that are the NULL singleton are removed like any other element.
      OracleJsonValue ret = m_list[index];
      {
        m_list.RemoveAt(index);
      }

      return ret;
    }

    /// <summary>
    /// Sets the element at the specified position of the array to the specified integer value.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    /// <returns>The new value at the given position.</returns>
    internal OracleJsonValue Set(int index, int value)
    {
      return (m_list[index] = new OracleJsonDecimal(value));
    }

    /// <summary>
    /// Sets the element at the specified position of the array to the specified double value.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    /// <returns>The new value at the given position.</returns>
    internal OracleJsonValue Set(int index, double value)
    {
      return (m_list[index] = new OracleJsonDouble(value));
    }

    /// <summary>
    /// Sets the element at the specified position of the array to the specified long value.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    /// <returns>The new value at the given position.</returns>
    internal OracleJsonValue Set(int index, long value)
    {
      return (m_list[index] = new OracleJsonDecimal(value));
    }

    /// <summary>
    /// Sets the element at the specified position of the array to the specified decimal value.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    /// <returns>The new value at the given position.</returns>
    internal OracleJsonValue Set(int index, decimal value)
    {
      return (m_list[index] = new OracleJsonDecimal(value));
    }

    /// <summary>
    /// Sets the element at the specified position of the array to NONE.
    /// </summary>
    /// <param name="index"></param>
    /// <returns>The new value at the given position.</returns>
    internal OracleJsonValue SetNull(int index)
    {
      return m_list[index] = OracleJsonValue.NULL;
    }

    /// <summary>
    /// Appends the NULL singleton to the end of the array.
    /// </summary>
    internal void DDNull()
    {
      m_list.Add(OracleJsonValue.NULL);
    }

    /// <summary>
    /// Sets the element at the specified position of the array to the specified DateTime value.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    /// <returns>The new value at the given position.</returns>
    internal OracleJsonValue Set(int index, DateTime value)
    {
      return (m_list[index] = new OracleJsonTimestamp(value));
    }

    /// <summary>
    /// Append the second element to the end of this array.
    /// </summary>
    /// <param name="value"></param>
    internal void Add(DateTime value)
    {
      m_list.Add(new OracleJsonTimestamp(value));
    }

    /// <summary>
    /// Sets the element at the specified position of the array to the specified byte[] value.
    /// </summary>
    /// <param name="index"></param>
    /// <param name="value"></param>
    /// <returns>The new value at the given position.</returns>
    internal OracleJsonValue Set(int index, byte[] value)
    {
      // Binary values stored here are never marked as IDs, so they serialize with uppercase hex.
      return (m_list[index] = new OracleJsonBinary(value, false));
    }

    /// <summary>
    /// Append the second element to the end of this array.
    /// </summary>
    /// <param name="value"></param>
    internal void Add(byte[] value)
    {
      m_list.Add(new OracleJsonBinary(value, false));
    }

    // not supported in public api
    /// <summary>
    /// Converts the target json array into json string
    /// </summary>
    /// <returns>string</returns>
    public override String ToJsonString()
    {
      // The serializer is closed before reading sw, so every buffered output is in the string.
      System.IO.StringWriter sw = new System.IO.StringWriter();
      OracleJsonSerializer jsonSerializer = new OracleJsonSerializer(sw);
      jsonSerializer.Write(this);
      jsonSerializer.Close();
      string result = sw.ToString();
      return result;
    }
  }
}
