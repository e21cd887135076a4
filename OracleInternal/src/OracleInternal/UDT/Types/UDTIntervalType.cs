/*
 * Represents INTERVAL attributes of a user-defined type, covering both the year-to-month and
 * day-to-second forms in one class. CreateIntervalFromTDS reads a type-id byte that picks the
 * form, and ParseTypeInfo then reads the precisions that later decoding and encoding apply. Every
 * later method checks m_typeID to choose its branch. Day-to-second values map to TimeSpan or
 * OracleIntervalDS and are written to JSON as the TimeSpan's string. Year-to-month values map to
 * Int64, UInt64 or OracleIntervalYM and are written as JSON numbers.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.UDT.Common;
using System.Text.Json;


namespace OracleInternal.UDT.Types
{
  class UDTIntervalType : UDTBuiltInFixedLenType
  {
    /// <summary>
    /// Type-id values read from the descriptor stream to tell the two interval forms apart.
    /// </summary>
    const int LDIINTYEARMONTH = 7;
    const int LDIINTDAYSECOND = 10;

    /// <summary>
    /// Equal to the day-to-second size, the larger form; MaxFixedBytesLength reports it for both
    /// forms.
    /// </summary>
    internal static readonly int MaxBytesLength = 11;
    internal static readonly int MaxDSBytesLength = 11;
    internal static readonly int MaxYMBytesLength = 5;
    const int SIZE_INTERVAL_YM = 5;
    const int SIZE_INTERVAL_DS = 11;

    internal static UDTIntervalType CreateIntervalFromTDS(
                              OracleConnection conn,
                              int index,
                              UDTTDSReader tds)
    {
      byte typeID = tds.ReadByte();
      UDTIntervalType retType = null;
      // Only LDIINTYEARMONTH selects IntervalYM; every other id builds an IntervalDS descriptor.
      if (typeID == LDIINTYEARMONTH)
      {
        retType = new UDTIntervalType(UDTDbType.IntervalYM, typeID);
      }
      else
      {
        retType = new UDTIntervalType(UDTDbType.IntervalDS, typeID);
      }
      retType.ParseTypeInfo(conn, index, tds);
      return retType;
    }

    byte m_typeID;
    byte m_DSFracSecondPrec;
    byte m_DSDayPrec;
    byte m_YMYearPrec;


    private UDTIntervalType(UDTDbType intervalDbType, byte typeID)
      : base(intervalDbType)
    {
      m_typeID = typeID;
    }

    internal override int MaxFixedBytesLength
    {
      get { return MaxBytesLength; }
    }

    /// <summary>
    /// The read order matters. Day-to-second reads the fractional-second precision first and the
    /// day precision second, yet the name lists the day precision first, as in IntervalDS(2,6) for
    /// day 2 and fraction 6. Year-to-month skips one byte and then reads the year precision.
    /// </summary>
    internal override void ParseTypeInfo(OracleConnection conn, int index, UDTTDSReader tdsReader)
    {
      if (m_typeID == LDIINTDAYSECOND) //Interval Day to Second
      {
        m_DSFracSecondPrec = tdsReader.ReadByte();
        m_DSDayPrec = tdsReader.ReadByte();
        m_typeName = string.Format("{0}({1},{2})", UDTDbType.IntervalDS.ToString(), 
         m_DSDayPrec, m_DSFracSecondPrec);
      }
      else
      {
        tdsReader.ReadByte(); //UB1[1] not used on client.
        m_YMYearPrec = tdsReader.ReadByte();
        m_typeName = string.Format("{0}({1})", UDTDbType.IntervalYM.ToString(), m_YMYearPrec);
      }
    }

    internal override object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
    {
      object retVal = null;

      // Decoding of the pickle bytes depends on the form chosen when the type was parsed.
      if (m_typeID == LDIINTDAYSECOND)
      {
        byte[] valBuf = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;

        switch (customTypeCode)
        {
          case CustomTypeCode.TimeSpan:
          case CustomTypeCode.TimeSpanNullable:
          case CustomTypeCode.UdtJsonVal:
            // For these codes the OracleIntervalDS is built straight on the pickle's array, with
            // no copy, using the parsed precisions.
            OracleIntervalDS oracleDs = new OracleIntervalDS(valBuf,
            m_DSDayPrec, m_DSFracSecondPrec, true);
            retVal = oracleDs.Value;
            // JSON gets the TimeSpan's ToString text; for example, one day and two hours becomes
            // "1.02:00:00".
            if (customTypeCode == CustomTypeCode.UdtJsonVal)
              retVal = retVal.ToString();
            break;
          case CustomTypeCode.OracleIntervalDS:
            // Copies the image into a fresh 11-byte buffer so the returned OracleIntervalDS does
            // not get the pickle's own array.
            byte[] tmpVal = new byte[UDTIntervalType.MaxBytesLength];
            System.Array.Copy(valBuf, tmpVal, udtInst.PickleImageLength);

            retVal = new OracleIntervalDS(tmpVal, m_DSDayPrec, m_DSFracSecondPrec,
              true);
            break;
          default:
            retVal = null;
            break;
        }
      }
      else // YM
      {
        // Year-to-month always copies into a 5-byte buffer before the code is checked, so
        // PickleImageLength must not exceed 5 or Array.Copy throws.
        byte[] valBuf = new byte[UDTIntervalType.MaxYMBytesLength];
        System.Array.Copy(((UDTPickleBuiltInBytesInst)udtInst).OracleBytes, valBuf,
          udtInst.PickleImageLength);
        switch (customTypeCode)
        {
          case CustomTypeCode.Int64:
          case CustomTypeCode.UInt64:
          case CustomTypeCode.Int64Nullable:
          case CustomTypeCode.UInt64Nullable:
          case CustomTypeCode.UdtJsonVal:
            OracleIntervalYM oracleYM;
            oracleYM = new OracleIntervalYM(valBuf, m_YMYearPrec, true);
            switch (customTypeCode)
            {
              case CustomTypeCode.Int64:
              case CustomTypeCode.Int64Nullable:
              case CustomTypeCode.UdtJsonVal:
                // Int64 and UdtJsonVal share this value, and WriteJson unboxes it as long.
                retVal = oracleYM.Value;
                break;
              default:
                retVal = (UInt64)oracleYM.Value;
                break;
            }
            break;
          case CustomTypeCode.OracleIntervalYM:
            retVal = new OracleIntervalYM(valBuf, m_YMYearPrec, true);
            break;
          default:
            retVal = null;
            break;
        }
      }
      return retVal;
    }

    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      if (m_typeID == LDIINTDAYSECOND)
      {
        // Day-to-second comes back as a string for UdtJsonVal, so it is written as a JSON string
        // rather than a number.
        string str = (string)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
        writer.WriteString(name, str);
      }
      else //Year Month
      {
        long lng = (long)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
        writer.WriteNumber(name, lng); 
      }

    }
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      if (m_typeID == LDIINTDAYSECOND)
      {
        string str = (string)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
        writer.WriteStringValue(str);
      }
      else //Year Month
      {
        long lng = (long)GetCustomValue(conn, CustomTypeCode.UdtJsonVal, udtInst);
        writer.WriteNumberValue(lng);
      }

    }

    internal override object GetOracleValue(OracleConnection conn, CustomTypeCode customTypeCode, Object customValue)
    {
      // Codes not handled by the active form leave retVal null, and null is returned.
      byte[] retVal = null;

      if (m_typeID == LDIINTDAYSECOND)
      {
        switch (customTypeCode)
        {
          case CustomTypeCode.TimeSpan:
          case CustomTypeCode.TimeSpanNullable:
            // The column's day and fractional-second precisions are applied before the internal
            // bytes are taken.
            OracleIntervalDS tmpDsValue =
            OracleIntervalDS.SetPrecision(new OracleIntervalDS((System.TimeSpan)customValue),
                                     m_DSDayPrec, m_DSFracSecondPrec);
            retVal = tmpDsValue.InternalByteRepresentation;
            break;
          case CustomTypeCode.OracleIntervalDS:
            retVal = OracleIntervalDS.SetPrecision((OracleIntervalDS)customValue,
                         m_DSDayPrec, m_DSFracSecondPrec).InternalByteRepresentation;
            break;
        }
      }
      else // YM
      {
        switch (customTypeCode)
        {
          case CustomTypeCode.Int64:
          case CustomTypeCode.Int64Nullable:
            OracleIntervalYM tmpYmValue =
          OracleIntervalYM.SetPrecision(new OracleIntervalYM((Int64)customValue),
            m_YMYearPrec);
            retVal = tmpYmValue.InternalByteRepresentation;
            break;
          case CustomTypeCode.UInt64:
          case CustomTypeCode.UInt64Nullable:
            OracleIntervalYM uTmpYmValue =
            OracleIntervalYM.SetPrecision(new OracleIntervalYM((Int64)(UInt64)customValue),
              m_YMYearPrec);
            retVal = uTmpYmValue.InternalByteRepresentation;
            break;
          case CustomTypeCode.OracleIntervalYM:
            // The caller's interval is re-fitted to the column's year precision before encoding.
            retVal =
            OracleIntervalYM.SetPrecision((OracleIntervalYM)customValue,
              m_YMYearPrec).InternalByteRepresentation;
            break;
        }
      }
      return retVal;
    }
  }

}
