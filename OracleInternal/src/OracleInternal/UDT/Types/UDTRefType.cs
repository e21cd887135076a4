/*
 * Describes a REF type whose target SQL name comes from the parent type, and converts REF locator
 * bytes to and from hex strings or OracleRef objects.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.UDT.Common;

namespace OracleInternal.UDT.Types
{
  #region UDTRefType - Represents REF type database object

  internal class UDTRefType : UDTBuiltInType
  {
    #region Public Static Methods

    internal static UDTRefType CreatedFromTDS(OracleConnection conn, UDTNamedType parent, int index, UDTTDSReader tds)
    {
      UDTRefType udtType = new UDTRefType(conn, parent, index);

      udtType.ParseTypeInfo(conn, index, tds);
      return udtType;
    }
    #endregion

    #region Internal Variables

    internal UDTSQLName m_sqlName;
    #endregion Internal Variables

    #region Constructor

    internal UDTRefType(OracleConnection conn, UDTNamedType parent, int idx)
      : base(UDTDbType.Ref)
    {
      // The target name is resolved once, at construction. A target named APP.ADDRESS_T gives the
      // type name "Ref(APP.ADDRESS_T)".
      m_sqlName = UDTNamedType.GetSQLNameFromParent(conn, parent, idx, UDTDbType.Ref);
      m_typeName = string.Format("{0}({1})", UDTDbType.Ref.ToString(), m_sqlName.FullTypeName);
    }

    #endregion Constructor

    #region Private Internal Methods
    internal override object GetCustomValue(OracleConnection conn,
            CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
    {
     // String and UdtJsonVal give the hex form of the locator bytes, or null when there are no
     // bytes. OracleRef builds an object even from null bytes, and any other code returns null.
     byte[] val = ((UDTPickleBuiltInBytesInst)udtInst).OracleBytes;
      object obj = null;
      switch (customTypeCode)
      {
        case CustomTypeCode.String:
        case CustomTypeCode.UdtJsonVal:
          if (val != null)
            obj = OracleRef.ConvertBytesToHexString(val);
          else
            obj = null;
          break;
        case CustomTypeCode.OracleRef:
          obj = new OracleRef(conn, m_sqlName.FullTypeName, val);  
          break;
      }
      return obj;
    }

    internal override object GetOracleValue(OracleConnection conn, CustomTypeCode customTypeCode,object customValue)
    {       
      // String input is parsed from hex, and null or empty input gives null. An OracleRef yields
      // its locator bytes unless it is a null ref. Any other input returns null, including a value
      // that is not an OracleRef under the OracleRef code.
      switch (customTypeCode)
      {
        case CustomTypeCode.String:
          string value = (string) customValue;
          if (String.IsNullOrEmpty(value)) 
            return null;
          else
            return OracleRef.ConvertHexStrToBytes(value);
        case CustomTypeCode.OracleRef:
          if (customValue != null && customValue is OracleRef)
          {
            if (((OracleRef)customValue).IsNull)
            {
              return null;
            }
            else
            {
              return ((OracleRef)customValue).m_refLocator;
            }
          }
          else
          {
            return null;
          }
        default:
          return null;
      }
    }

    #endregion Private Internal Methods
  }

  #endregion UDT_Ref
}
