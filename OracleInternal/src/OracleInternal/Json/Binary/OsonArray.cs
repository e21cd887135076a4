/*
 * Presents a read-only JSON array stored in an OSON buffer, located through the context and
 * position given to the base class. Typed getters turn an index into a value offset with
 * GetOffsetWithError, decode it with GetValueInternal and cast it to the expected JSON type, so an
 * element of another type ends in InvalidCastException. Every setter, adder, remover and list
 * method goes through CreateNotModifiable and throws. The array also serves as its own enumerator,
 * stepping over m_iter.
 */
using System;
using System.IO;
using System.Text;
using System.Numerics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using OracleInternal.Json.Common;
using OracleInternal.Json.Sql;

namespace OracleInternal.Json.Binary
{
  internal class OsonArray : OsonAbstractArray, IOracleJsonArray
  {
    /// <summary>
    /// Cursor for enumeration: -1 means before the first element, and MoveNext moves it up to
    /// m_size - 1.
    /// </summary>
    private int m_iter = -1;

    internal OsonArray(OsonContext ctx, int pos) : base(ctx, pos)
    {
    }

    /// <summary>
    /// Serializes this array into an in-memory StringWriter and returns the resulting JSON text.
    /// </summary>
    public override string ToJsonString()
    {
      StringWriter sw = new StringWriter();
      OracleJsonSerializer ser = new OracleJsonSerializer(sw);
      ser.Write(this);
      ser.Close();
      return sw.ToString();
    }

    /// <summary>
    /// The cast throws InvalidCastException when the element is not a number; GetBigDecimal and
    /// GetLong below follow the same steps.
    /// </summary>
    internal double GetDouble(int index)
    {
      int pos = GetOffsetWithError(index);
      OracleJsonNumber sql = (OracleJsonNumber)GetValueInternal(pos);
      return sql.DoubleValue();
    }

    internal decimal GetBigDecimal(int index)
    {
      int pos = GetOffsetWithError(index);
      OracleJsonNumber sql = (OracleJsonNumber)GetValueInternal(pos);
      return sql.BigDecimalValue();
    }

    internal long GetLong(int index)
    {
      int pos = GetOffsetWithError(index);
      OracleJsonNumber sql = (OracleJsonNumber)GetValueInternal(pos);
      return sql.LongValue();
    }

    /// <summary>
    /// Only TIMESTAMP and DATE elements convert; any other type, such as a string or number, throws
    /// InvalidCastException.
    /// </summary>
    internal DateTime GetDateTime(int index)
    {
      int pos = GetOffsetWithError(index);
      OracleJsonValue sql = (OracleJsonValue)GetValueInternal(pos);
      switch (sql.GetOracleJsonType())
      {
        case OracleJsonType.TIMESTAMP:
          return ((OracleJsonTimestamp)sql).GetDateTime();
        case OracleJsonType.DATE:
          return ((OracleJsonDate)sql).GetDateTime();
        default:
          throw new InvalidCastException();
      }
    }

    /// <summary>
    /// A non-binary element fails the cast to OracleJsonBinary.
    /// </summary>
    internal byte[] GetBytes(int index)
    {
      int pos = GetOffsetWithError(index);
      OracleJsonBinary sql = (OracleJsonBinary)GetValueInternal(pos);
      return sql.GetBytes();
    }

    /* setter APIs */

    internal OracleJsonValue Set(int index, OracleJsonValue element)
    {
      throw CreateNotModifiable();
    }

    internal void Add(int index, OracleJsonValue element)
    {
      throw CreateNotModifiable();
    }

    internal OracleJsonValue Remove(int index)
    {
      throw CreateNotModifiable();
    }

    internal OracleJsonValue Set(int index, string value)
    {
      throw CreateNotModifiable();
    }

    internal void Add(string value)
    {
      throw CreateNotModifiable();
    }

    internal OracleJsonValue Set(int index, int value)
    {
      throw CreateNotModifiable();
    }

    internal void Add(int value)
    {
      throw CreateNotModifiable();
    }

    internal OracleJsonValue Set(int index, double value)
    {
      throw CreateNotModifiable();
    }

    internal void Add(double value)
    {
      throw CreateNotModifiable();
    }

    internal OracleJsonValue Set(int index, bool value)
    {
      throw CreateNotModifiable();
    }

    internal void Add(bool value)
    {
      throw CreateNotModifiable();
    }

    internal OracleJsonValue SetNull(int index)
    {
      throw CreateNotModifiable();
    }

    internal void AddNull()
    {
      throw CreateNotModifiable();
    }


    internal OracleJsonValue Set(int index, DateTime value)
    {
      throw CreateNotModifiable();
    }

    internal void Add(DateTime value)
    {
      throw CreateNotModifiable();
    }

    internal OracleJsonValue Set(int index, byte[] value)
    {
      throw CreateNotModifiable();
    }

    internal void Add(byte[] value)
    {
      throw CreateNotModifiable();
    }

    internal OracleJsonValue Set(int index, long value)
    {
      throw CreateNotModifiable();
    }

    internal OracleJsonValue Set(int index, decimal value)
    {
      throw CreateNotModifiable();
    }

    internal void Add(long value)
    {
      throw CreateNotModifiable();
    }

    internal void Add(decimal value)
    {
      throw CreateNotModifiable();
    }

    /// <summary>
    /// The exception is thrown inside this helper, so the callers' throw expressions never receive
    /// a value. It raises the array-not-mutable error built by the ORACLE factory.
    /// </summary>
    private NotSupportedException CreateNotModifiable()
    {
      throw OracleJsonExceptions.ARR_NOT_MUTABLE.Create(OracleJsonExceptions.ORACLE_FACTORY);
    }

    /* Start of List/ICollection implementation */

    public int IndexOf(OracleJsonValue item)
    {
      throw CreateNotModifiable();
    }

    public void Insert(int index, OracleJsonValue item)
    {
      throw CreateNotModifiable();
    }

    public void RemoveAt(int index)
    {
      throw CreateNotModifiable();
    }

    public void Add(OracleJsonValue item)
    {
      throw CreateNotModifiable();
    }

    public void Clear()
    {
      throw CreateNotModifiable();
    }

    /// <summary>
    /// Contains, like IndexOf and CopyTo, throws instead of searching, even though it does not
    /// change the array.
    /// </summary>
    public bool Contains(OracleJsonValue item)
    {
      throw CreateNotModifiable();
    }

    public void CopyTo(OracleJsonValue[] array, int arrayIndex)
    {
      throw CreateNotModifiable();
    }

    public bool Remove(OracleJsonValue item)
    {
      throw CreateNotModifiable();
    }

    /// <summary>
    /// Reading decodes the element at index through GetInternal, and assignment always throws.
    /// </summary>
    public OracleJsonValue this[int index]
    {
      get => (OracleJsonValue)GetInternal(index);
      set => throw CreateNotModifiable();
    }

    public int Count
    {
      get => m_size;
    }

    public bool IsReadOnly
    {
      get => false;
    }

    public IEnumerator<OracleJsonValue> GetEnumerator()
    {
      // Returns this same instance, so all enumerations share one cursor; GetEnumerator resets it
      // so each foreach starts from the first element.
      Reset();
      return this;
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      Reset();
      return this;
    }

    /* Start IEnumerator implementation */

    public OracleJsonValue Current
    {
      // Valid only after MoveNext has returned true; before that m_iter is -1.
      get
      {
        return (OracleJsonValue)GetInternal(m_iter);
      }
    }

    object System.Collections.IEnumerator.Current
    {
      get
      {
        return (OracleJsonValue)GetInternal(m_iter);
      }
    }

    public void Dispose()
    {

    }

    /// <summary>
    /// For m_size 3, m_iter goes -1, 0, 1, 2, and the fourth call returns false. An empty array
    /// returns false at once, because -1 &lt; -1 fails.
    /// </summary>
    public bool MoveNext()
    {
      if(m_iter < (m_size-1))
      {
        m_iter++;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Puts the cursor back before the first element; both GetEnumerator methods call it.
    /// </summary>
    public void Reset()
    {
      m_iter = -1;
    }
  }
}
