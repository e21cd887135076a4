/*
 * Describes three fixed-length timestamp types (plain, with local time zone, and with time zone)
 * and converts their pickled bytes to and from DateTime, the matching Oracle timestamp structures
 * and JSON strings. Each type is built by a factory that calls ParseTypeInfo, which reads one
 * precision byte into m_fracSecondPrec and the display name. GetCustomValue decodes an instance's
 * bytes, WriteJson writes the result of its UdtJsonVal path, and GetOracleValue encodes a .NET
 * value back after applying the stored precision. The local-zone type converts through the
 * connection's database and session time zones, and the zone type adjusts its bytes when the
 * connection reports time-zone data sent as local time.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.UDT.Common;
using System.Text.Json;

namespace OracleInternal.UDT.Types
{
  #region UDTTimeStampLTZType - Represents Oracle TimeStamp with Local Time Zone

  internal class UDTTimeStampLTZType: UDTBuiltInFixedLenType
  {
    #region Public Static Methods

    internal static UDTTimeStampLTZType CreateTimeStampLTZFromTDS(OracleConnection conn, int index, UDTTDSReader tds)
    {
      UDTTimeStampLTZType udtType = new UDTTimeStampLTZType();

      udtType.ParseTypeInfo(conn, index, tds);
      return udtType;
    }

    #endregion Public Static Methods

    #region Internal Constants

    /// <summary>
    /// Largest image length for this type, exposed through MaxFixedBytesLength.
    /// </summary>
    internal static readonly int MaxBytesLength = 11;

    #endregion Internal Constants

    #region Private Variables

    /// <summary>
    /// Fractional-second precision from the descriptor. It goes into the type name, into
    /// OracleTimeStampLTZ values built on read, and into every value encoded by GetOracleValue.
    /// </summary>
    private byte m_fracSecondPrec;

    #endregion 

    #region Constructor

    private UDTTimeStampLTZType()
      : base(UDTDbType.TimeStampLTZ)
    {
    }

    #endregion Constructor

    #region Internal Methods

    internal override int MaxFixedBytesLength
    { get { return MaxBytesLength; } }

    internal override void  ParseTypeInfo(OracleConnection conn, int index, 
      UDTTDSReader tdsReader)
    {
      // Only one byte is read, and no base parsing runs first. A precision of 6 gives the name
      // "TimeStampLTZ(6)".
      m_fracSecondPrec = tdsReader.ReadByte();
      m_typeName = string.Format("{0}({1})",UDTDbType.TimeStampLTZ.ToString(),m_fracSecondPrec);
    }

    internal override object GetCustomValue(OracleConnection conn, 
                                            CustomTypeCode customTypeCode, 
                                            IUDTPickleInst udtInst)
    {
      object retVal = null;
      // Null image bytes skip every conversion and return null for any code.
      byte[] bytes = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;  
      if (bytes != null)
      {
        // Both the database time zone and the session time zone go into the conversion, so the
        // same stored bytes can decode to different values on sessions with different time-zone
        // settings.
        OracleTimeZoneInfo? conn_dbTimeZone = conn.m_oracleConnectionImpl.GetDBTimeZoneBytes();
        byte[] new_arr = null;
        DateTime? dt;
        switch (customTypeCode)
        {
          case CustomTypeCode.DateTime:
          case CustomTypeCode.DateTimeNullable:
          case CustomTypeCode.UdtJsonVal:
            // This call passes true and uses the DateTime output. The OracleTimeStampLTZ path
            // passes false and uses the converted byte array instead.
            TimeStamp.ConvertDBTimeToLTZData(bytes, conn_dbTimeZone, conn.m_oracleConnectionImpl.m_sessionTimeZone, out new_arr, out dt, true);
            retVal = dt.Value;
            break;
          case CustomTypeCode.OracleTimeStampLTZ:
            TimeStamp.ConvertDBTimeToLTZData(bytes, conn_dbTimeZone, conn.m_oracleConnectionImpl.m_sessionTimeZone, out new_arr, out dt, false);
            retVal = new OracleTimeStampLTZ(new_arr, m_fracSecondPrec);
            break;
        }
      }
      return retVal;
    }
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      // This relies on GetCustomValue returning a DateTime for UdtJsonVal. The named overload
      // writes a property; the other writes a bare value.
      DateTime value = (DateTime) this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteString(name, value);
    }
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      DateTime value = (DateTime) this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteStringValue(value);
    }
    internal override object GetOracleValue(OracleConnection conn, 
                                            CustomTypeCode customTypeCode, object customValue)
    {
      byte[] retVal = null;
      byte[] appendedVal = null;
      bool bisdateonly;
      switch (customTypeCode)
      {
        case CustomTypeCode.DateTime:
        case CustomTypeCode.DateTimeNullable:
          // The DateTime is wrapped, trimmed to the column's precision, and then converted with
          // the database and session time zones into the stored form.
          OracleTimeStampLTZ timestamp = OracleTimeStampLTZ.SetPrecision(new OracleTimeStampLTZ((DateTime)customValue), m_fracSecondPrec);
          retVal = TimeStamp.ConvertLTZDataToDBTime(
            timestamp.InternalByteRepresentation,
            conn.m_oracleConnectionImpl.GetDBTimeZoneBytes(),
            conn.m_oracleConnectionImpl.m_sessionTimeZone);
          break;
        case CustomTypeCode.OracleTimeStampLTZ:
          retVal = TimeStamp.ConvertLTZDataToDBTime(
            OracleTimeStampLTZ.SetPrecision((OracleTimeStampLTZ)customValue, m_fracSecondPrec).InternalByteRepresentation,
            conn.m_oracleConnectionImpl.GetDBTimeZoneBytes(),
            conn.m_oracleConnectionImpl.m_sessionTimeZone);
          break;
      }
      
      // convert timestamplength to datelength if timestamp is actually a date column.     
      bisdateonly = false;
      // The flag becomes true at the first nonzero byte from index 7 on. If every such byte is
      // zero, the result is cut to its first seven bytes. For example, an 11-byte array ending in
      // four zero bytes comes back as 7 bytes, while a single nonzero byte at index 9 keeps all
      // 11.
      for (int i = 7; i < retVal.Length; i++)
      {        
        if (retVal[i] > 0)
        {
          bisdateonly = true;
          break;
        }
      }
      if (!bisdateonly)
      {
        appendedVal = new byte[7];
        Array.Copy(retVal, appendedVal, 7);
      }
      else
      {
        appendedVal = retVal;
      }

      return appendedVal;
    }

    #endregion Internal Methods
  }

  #endregion UDTTimeStampLTZType

  #region UDTTimeStampType - Represents Oracle TimeStamp

  /// <summary>
  /// Plain TIMESTAMP; unlike the two zone types in this file, decoding it uses no connection state.
  /// </summary>
  internal class UDTTimeStampType: UDTBuiltInFixedLenType
  {
    #region Public Static Methods

    internal static UDTTimeStampType CreateTimeStampFromTDS(OracleConnection conn, int index, UDTTDSReader tds)
    {
      UDTTimeStampType udtType = new UDTTimeStampType();

      udtType.ParseTypeInfo(conn, index, tds);
      return udtType;
    }

    #endregion Public Static Methods

    #region Internal Constants

    /// <summary>
    /// Image size passed as the decode length for DateTime output and used as the size of the
    /// buffer handed to OracleTimeStamp.
    /// </summary>
    internal static readonly int MaxBytesLength = 11;

    #endregion Internal Constants

    #region Internal Methods

    internal override int MaxFixedBytesLength
    { get { return MaxBytesLength; } }

    #endregion

    #region Private Variables

    private byte m_fracSecondPrec;

    #endregion Private Variables

    #region Constructor

    private UDTTimeStampType()
      : base(UDTDbType.TimeStamp)
    {
    }

    #endregion Constructor

    #region Internal Methods

    internal override void  ParseTypeInfo(OracleConnection conn, int index, 
      UDTTDSReader tdsReader)
    {
      // A precision of 9 gives the name "TimeStamp(9)".
      m_fracSecondPrec = tdsReader.ReadByte();
      m_typeName = string.Format("{0}({1})",UDTDbType.TimeStamp.ToString(),m_fracSecondPrec);
    }

    internal override object GetCustomValue(OracleConnection conn, 
                                            CustomTypeCode customTypeCode, 
                                            IUDTPickleInst udtInst)
    {
      object retVal = null;
      byte[] bytes = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;  

      if (bytes != null)
      {
        switch (customTypeCode)
        {
          case CustomTypeCode.DateTime:
          case CustomTypeCode.DateTimeNullable:        
          case CustomTypeCode.UdtJsonVal:
            retVal = DateTimeConv.ToDateTime(bytes, true, 0, MaxBytesLength);
            break; 
          case CustomTypeCode.OracleTimeStamp:
            // The image is copied into an 11-byte buffer, so a shorter image such as 7 bytes is
            // zero-filled at indexes 7 to 10. An image longer than 11 bytes makes Array.Copy throw
            // ArgumentException.
            byte[] val = new byte[MaxBytesLength];
            Array.Copy(bytes, val, udtInst.PickleImageLength);
            retVal = new OracleTimeStamp(val, m_fracSecondPrec);
            break;
        }
      }
      return retVal;
    }
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      DateTime value = (DateTime) this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteString(name, value);
    }
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      DateTime value = (DateTime) this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteStringValue(value);
    }
    internal override object GetOracleValue(OracleConnection conn, 
                                            CustomTypeCode customTypeCode, object customValue)
    {
      byte[] retVal = null;
      byte[] appendedVal = null;
      bool bisdateonly;

      switch (customTypeCode)
      {
        case CustomTypeCode.DateTime:
        case CustomTypeCode.DateTimeNullable:
          // Precision is applied before the bytes are taken, so the encoded value carries the
          // column's precision rather than the input's.
          OracleTimeStamp timestamp = OracleTimeStamp.SetPrecision(new OracleTimeStamp((DateTime)customValue), m_fracSecondPrec);
          retVal = timestamp.InternalByteRepresentation;
          break;
        case CustomTypeCode.OracleTimeStamp:
          retVal = OracleTimeStamp.SetPrecision((OracleTimeStamp)customValue, m_fracSecondPrec).InternalByteRepresentation;
          break;
      }
      
      // convert timestamplength to datelength if timestamp is actually a date column.     
      bisdateonly = false;

      // Same trailing-zero trimming as the local-zone type: when every byte past index 6 is zero,
      // the value is returned as 7 bytes.
      for (int i=7; i < retVal.Length; i++)
      {
        if (retVal[i] > 0)
        {
          bisdateonly = true;
          break;
        }

      }
      if (!bisdateonly)
      {        
        appendedVal = new byte[7];        
        Array.Copy(retVal, appendedVal,7);       
      } 
      else
      {
        appendedVal = retVal;
      }             
      return appendedVal;
    }
    #endregion Internal Methods
  }

  #endregion UDTTimeStampType

  #region UDTTimeStampTZType - Represents Oracle TimeStamp with Time Zone

  internal class UDTTimeStampTZType: UDTBuiltInFixedLenType
  {
    #region Public Static Methods

    internal static UDTTimeStampTZType CreateFromTDS(OracleConnection conn, int index, UDTTDSReader tds)
    {
      UDTTimeStampTZType udtType = new UDTTimeStampTZType();

      udtType.ParseTypeInfo(conn, index, tds);
      return udtType;
    }

    #endregion Public Static Methods

    #region Internal Constants

    /// <summary>
    /// Two bytes longer than the other timestamp images; it sizes the buffer copied into
    /// OracleTimeStampTZ.
    /// </summary>
    internal static readonly int MaxBytesLength = 13;   

    #endregion Internal Constants

    #region Internal Methods

    internal override int MaxFixedBytesLength
    { get { return MaxBytesLength; } }

    #endregion

    #region Private Variables

    private byte m_fracSecondPrec;

    #endregion Private Variables

    #region Constructor

    private UDTTimeStampTZType()
      : base(UDTDbType.TimeStampTZ)
    {
    }

    #endregion Constructor

    #region Internal Methods

    internal override void  ParseTypeInfo(OracleConnection conn, int index, 
      UDTTDSReader tdsReader)
    {
      // A precision of 3 gives the name "TimeStampTZ(3)".
      m_fracSecondPrec = tdsReader.ReadByte();
      m_typeName = string.Format("{0}({1})",UDTDbType.TimeStampTZ.ToString(),m_fracSecondPrec);
    }

    internal override object GetCustomValue(OracleConnection conn, 
                                            CustomTypeCode customTypeCode, 
                                            IUDTPickleInst udtInst)
    {
      object retVal = null;
      byte[] bytes = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;  
      byte[] val;
      if (bytes != null)
      {
        switch (customTypeCode)
        {
          case CustomTypeCode.DateTime:
          case CustomTypeCode.DateTimeNullable:
          case CustomTypeCode.UdtJsonVal:
            // When the connection reports time-zone data sent as local time, the bytes first go
            // through GetUTCByteRepFromLocalArray; otherwise they are decoded directly over the
            // image length.
            if (conn.m_oracleConnectionImpl.IsTZDataSentAsLocalTime)
            {
              byte[] new_arr = null;
              DateTime? dt;
              TimeStamp.GetUTCByteRepFromLocalArray(bytes, out new_arr, out dt, true);
              retVal = dt.Value;
            }
            else
            {
              retVal = DateTimeConv.ToDateTime(bytes, false, 0, udtInst.PickleImageLength);
            }
            break; 
          case CustomTypeCode.OracleTimeStampTZ:
            if (conn.m_oracleConnectionImpl.IsTZDataSentAsLocalTime)
            {
              byte[] new_arr = null;
              DateTime? dt;
              // This call passes false and uses the converted byte array, while the DateTime path
              // passes true and uses the DateTime output.
              TimeStamp.GetUTCByteRepFromLocalArray(bytes, out new_arr, out dt, false);
              retVal = new OracleTimeStampTZ(new_arr, m_fracSecondPrec);
            }
            else
            {
              // Same zero-filling copy as the plain timestamp: a shorter image is padded to 13
              // bytes, and a longer one makes Array.Copy throw.
              val = new byte[MaxBytesLength];
              Array.Copy(bytes, val, udtInst.PickleImageLength);
              retVal = new OracleTimeStampTZ(val, m_fracSecondPrec);
            }
            break;
        }
      }
      return retVal;
    }
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      // Goes through the same UdtJsonVal decode, so the connection's local-time setting decides
      // which branch produces the written DateTime.
      DateTime value = (DateTime) this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteString(name, value);
    }
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      DateTime value = (DateTime) this.GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
      writer.WriteStringValue(value);
    }
    internal override object GetOracleValue(OracleConnection conn, 
                                            CustomTypeCode customTypeCode, object customValue)
    {
      byte[] retVal = null;
      byte[] appendedVal = null;
      bool bisdateonly;
      switch (customTypeCode)
      {
        case CustomTypeCode.DateTime:
        case CustomTypeCode.DateTimeNullable:
          
          OracleTimeStampTZ timestamp = OracleTimeStampTZ.SetPrecision(new OracleTimeStampTZ((DateTime)customValue), m_fracSecondPrec);
          retVal = timestamp.InternalByteRepresentation;
          break;
        case CustomTypeCode.OracleTimeStampTZ:
          retVal = OracleTimeStampTZ.SetPrecision((OracleTimeStampTZ)customValue, m_fracSecondPrec).InternalByteRepresentation;
          break;
      }

      
      // The local-time adjustment runs before the trimming check below, so the check looks at the
      // adjusted bytes.
      if (conn.m_oracleConnectionImpl.IsTZDataSentAsLocalTime)
      {
        retVal = TimeStamp.GetLocalTimeFromUTCByteRep(retVal);
      }


      // convert timestamplength to datelength if timestamp is actually a date column.     
      bisdateonly = false;
      // The bytes from index 7 decide the length: if all are zero the result is 7 bytes, and any
      // nonzero byte keeps the whole array, including the two bytes this type has beyond the
      // others.
      for (int i = 7; i < retVal.Length; i++)
      {
        if (retVal[i] > 0)
        {
          bisdateonly = true;
          break;
        }
      }
      if (!bisdateonly)
      {
        appendedVal = new byte[7];
        Array.Copy(retVal, appendedVal, 7);
      }
      else
      {
        appendedVal = retVal;
      }
      return appendedVal;
    }
    #endregion Internal Methods
  }

  #endregion UDTTimeStampTZType
}
