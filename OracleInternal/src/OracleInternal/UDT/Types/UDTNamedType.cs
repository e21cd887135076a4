/*
 * Describes a named user-defined database type and loads its shape from the server.
 * CreateGetUDTTypeCmd builds a reusable PL/SQL call to sys.dbms_pickler.get_type_shape.
 * GetNamedTypeMetaData binds a type name to that call, runs it once under m_metaDataLock and
 * passes the outputs to the virtual GetMetaData. ResetGetTypeCommand and the cleanup in
 * GetNamedTypeMetaData leave the command ready for the next type. GetAttrType walks the stream
 * behind a UDTTDSReader one attribute at a time, creating a child type for each opcode and
 * advancing m_parseIndex. The custom-type members find a registered factory for the type and
 * remember the result, while the instance and value methods here throw -7350 unless a subclass
 * overrides them.
 */
using System;
using System.Collections;
using System.Data;
using System.Text.Json;

using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.UDT.Common;

namespace OracleInternal.UDT.Types
{
  /// <summary>
  /// Abstract base for the named types. It holds the SQL name, TOID, version and custom-type
  /// factory state, and one lock per instance guards the metadata load and the custom-type describe
  /// step.
  /// </summary>
  abstract internal class UDTNamedType : UDTBasedType
  {
    // Use for New Style Collection Type and New Style Object Type
    // since TDS do not have type info for New Style Collection Type
    // and New Style Object Type
    internal const int KOPM_OTS_SQL_CHAR	   = 	  1	;
    /// <summary>
    /// GetAttrType compares these values with the opcode byte it reads. Only some of them have a
    /// case there, and a code without one raises -7301.
    /// </summary>
    internal const int KOPM_OTS_DATE	       =	  2	;
    internal const int KOPM_OTS_DECIMAL	     =	  3	;
    internal const int KOPM_OTS_DOUBLE	     =	  4	;
    internal const int KOPM_OTS_FLOAT	     =	  5	;
    internal const int KOPM_OTS_NUMBER	     =	  6	;
    internal const int KOPM_OTS_SQL_VARCHAR2 =	  7	;
    internal const int KOPM_OTS_SINT32	     =  	8	;
    internal const int KOPM_OTS_REF 	       =	  9	;
    internal const int KOPM_OTS_VARRAY	     =   10	;
    internal const int KOPM_OTS_UINT8	       =  11	;
    internal const int KOPM_OTS_SINT8	       =  12	;
    internal const int KOPM_OTS_UINT16	     =  13	;
    internal const int KOPM_OTS_UINT32	     =  14	;
    internal const int KOPM_OTS_LOB	         =  15	;
    internal const int KOPM_OTS_UROWID	     =  16	;
    internal const int KOPM_OTS_CANONICAL 	 =  17	;
    internal const int KOPM_OTS_OCTET	       =  18	;
    internal const int KOPM_OTS_RAW	         =  19	;
    internal const int KOPM_OTS_ROWID	       =  20	;
    internal const int KOPM_OTS_STAMP	       =  21	;
    internal const int KOPM_OTS_TZSTAMP	     =  23	;
    internal const int KOPM_OTS_INTERVAL	   =  24	;
    internal const int KOPM_OTS_PTR	         =  25	;
    internal const int KOPM_OTS_SINT16	     =  26	;
    internal const int KOPM_OTS_UPT  	       =  27	;
    internal const int KOPM_OTS_COLLECTION	 =  28	;
    internal const int KOPM_OTS_CLOB 	       =  29	;
    internal const int KOPM_OTS_BLOB 	       =  30	;
    internal const int KOPM_OTS_BFILE	       =  31	;
    internal const int KOPM_OTS_BINARY_INTEGE =	32	;
    internal const int KOPM_OTS_IMPTZSTAMP	 =  33	;
    internal const int KOPM_OTS_BFLOAT	     =  37	;
    internal const int KOPM_OTS_BDOUBLE	     =  45	;
    internal const int KOTTCOPQ 	           = 58	;
    /// <summary>
    /// These opcodes share the byte stream and the GetAttrType switch with the type codes. 39
    /// starts an embedded object, 40 and 42 end one, and 43 and 44 are skipped before the switch.
    /// </summary>
    internal const int KOPT_OP_STARTEMBADT	 = 39	;
    internal const int KOPT_OP_ENDEMBADT	   = 40	;
    internal const int KOPT_OP_STARTADT 	   =  41	;
    internal const int KOPT_OP_ENDADT	       =  42	;
    internal const int KOPT_OP_SUBTYPE_MARKER	= 43	;
    internal const int KOPT_OP_EMBADT_INFO	 =  44	;
    /// <summary>
    /// KOPT_OPCODE_START and KOPT_OP_VERSION both equal 38, and no method in this class tests
    /// either of them.
    /// </summary>
    internal const int KOPT_OPCODE_START	   =  38	;
    internal const int KOPT_OP_VERSION      =38;
    
    internal const int STYLE_ARRAY_LENGTH    =  0	;
    internal const int STYLE_DATUM	         =  1	;
    internal const int STYLE_JAVA            =  2   ;
    internal const int STYLE_RAWBYTE	     =  3	;
    internal const int STYLE_INT	           = 4	;
    internal const int STYLE_DOUBLE	         = 5	;
    internal const int STYLE_FLOAT	         = 6	;
    internal const int STYLE_LONG	           = 7	;
    internal const int STYLE_SHORT	         = 8	;
    internal const int STYLE_SKIP 	         = 9	;
    private const int FORMAT_ADT_ATTR 	   =  1	;
    private const int FORMAT_COLL_ELEM 	 =  2	;
    private const int FORMAT_COLL_ELEM_NO_INDICATOR = 3  ;
    private const int SQLCS_FLEXIBLE 	   =  4	;
    private const int SQLCS_LIT_NULL	     =  5	;

    internal const int KOPT_V80    = 1;
    internal const int KOPT_V81    = 2;
    internal const int KOPT_VNFT   = 3;
    /// <summary>
    /// Defined as KOPT_VNFT, so it is 3 and follows any change to that constant.
    /// </summary>
    internal const int KOPT_VERSION   = KOPT_VNFT;      // TDS version
    internal const int KOPT_NONE_FINAL_TYPE = 1;
    internal const int KOPT_JAVA_OBJECT   = 2;


    /// <summary>
    /// These are static fields, not constants. TOID_SIZE sizes the TOID output bind and
    /// MaxLongRawSize sizes the TDS output bind, both when the command is built and again when it
    /// is reset.
    /// </summary>
    internal static int TOID_SIZE = 16;
    internal static int MaxLongRawSize = 32760;
    
    /// <summary>
    /// These names are used to build each parameter and later to read or clear it through
    /// Parameters[name]. Binding is positional, so none of them appears in the SQL text.
    /// </summary>
    internal static string DBMSPICKLER_GETTYPESHAPE_RETURNVALUE =  "RETURN_VALUE";
    internal static string DBMSPICKLER_GETTYPESHAPE_PARAM_FULLTYPENANE =  "FULLTYPENAME";
    internal static string DBMSPICKLER_GETTYPESHAPE_PARAM_TOID =  "TYPOID";
    internal static string DBMSPICKLER_GETTYPESHAPE_PARAM_VERSION = "VERSION";
    internal static string DBMSPICKLER_GETTYPESHAPE_PARAM_TDS =  "TDS";
    internal static string DBMSPICKLER_GETTYPESHAPE_PARAM_ISINSTANTIABLE =  "INSTANTIABLE";
    internal static string DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPEOWNER =  "SUPERTYPE_OWNER";
    internal static string DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPENAME =  "SUPERTYPE_NAME";
    internal static string DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD =  "ATTR_RC";
    internal static string DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD =  "SUBTYPE_RC";
        
    /// <summary>
    /// Builds the shape command with no connection attached. It has one return-value parameter
    /// followed by nine output parameters, one of them InputOutput, and is meant to be reused
    /// across types through ResetGetTypeCommand.
    /// </summary>
    static internal OracleCommand CreateGetUDTTypeCmd()
    {
      // There are ten placeholders. :1 receives the function result and :2 to :10 receive the
      // arguments, in the order of the Parameters.Add calls below.
      OracleCommand cmd = new OracleCommand("begin :1 := sys.dbms_pickler.get_type_shape(:2,:3,:4,:5,:6,:7,:8,:9,:10); end;");
      // Binding is positional, so reordering the Add calls sends values to the wrong placeholders.
      // For example, swapping TOID and VERSION would bind the 16-byte RAW to :4.
      cmd.BindByName = false;

      OracleParameter parameter;
      
      // The return value must be added first so that it binds to :1. GetNamedTypeMetaData casts it
      // to int to choose its path.
      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_RETURNVALUE,
        OracleDbType.Int32, ParameterDirection.ReturnValue);
      parameter.DbType = DbType.Int32;
      cmd.Parameters.Add(parameter);

      // This parameter is InputOutput because the type name is written into it before each
      // execution. The size of 256 bounds the text that can come back.
      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_PARAM_FULLTYPENANE,
        OracleDbType.Varchar2, ParameterDirection.InputOutput);
      parameter.Size = 256;
      parameter.DbType = DbType.String;
      cmd.Parameters.Add(parameter);

      // The TOID output is RAW, sized by TOID_SIZE (16 bytes), and is read later as a byte array
      // in GetCommonMetaData.
      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_PARAM_TOID,
        OracleDbType.Raw, ParameterDirection.Output);
      parameter.Size = UDTNamedType.TOID_SIZE;
      parameter.DbType = DbType.Binary;
      cmd.Parameters.Add(parameter);

      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_PARAM_VERSION,
        OracleDbType.Int32, ParameterDirection.Output);
      parameter.DbType = DbType.Int32;
      cmd.Parameters.Add(parameter);

      // The TDS output starts as LONG RAW with 32760 bytes. GetNamedTypeMetaData may switch it to
      // Blob for one retry and then sets it back.
      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_PARAM_TDS,
        OracleDbType.LongRaw, ParameterDirection.Output);
      parameter.Size = MaxLongRawSize;
      cmd.Parameters.Add(parameter);

      // GetCommonMetaData compares this output with "YES" to set m_bIsInstantiable.
      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_PARAM_ISINSTANTIABLE,
        OracleDbType.Varchar2, ParameterDirection.Output);
      parameter.Size = 256;
      parameter.DbType = DbType.String;
      cmd.Parameters.Add(parameter);

      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPEOWNER,
        OracleDbType.Varchar2, ParameterDirection.Output);
      parameter.Size = 256;
      parameter.DbType = DbType.String;
      cmd.Parameters.Add(parameter);

      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPENAME,
        OracleDbType.Varchar2, ParameterDirection.Output);
      parameter.Size = 256;
      parameter.DbType = DbType.String;
      cmd.Parameters.Add(parameter);

      // Two ref cursors come back from each execution. GetNamedTypeMetaData disposes them after
      // every call, whether it succeeds or fails.
      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD,
        OracleDbType.RefCursor, ParameterDirection.Output);
      cmd.Parameters.Add(parameter);

      parameter = new OracleParameter(DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD,
        OracleDbType.RefCursor, ParameterDirection.Output);
      cmd.Parameters.Add(parameter);
        
      // The caller must attach a connection before executing, because none is set here.
      return cmd;
    }

    /// <summary>
    /// Prepares the shared command for another type. It clears every value except the return value
    /// and VERSION, restores the buffer sizes that an execution may have changed, and detaches the
    /// connection. The TDS parameter's OracleDbType is not touched here, because the finally block
    /// in GetNamedTypeMetaData restores it.
    /// </summary>
    static internal void ResetGetTypeCommand(  OracleCommand getTypeCmd)
    {

      // The name is reset along with its size, since the previous execution may have replaced both
      // with what came back.
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_FULLTYPENANE].Value = null;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_FULLTYPENANE].Size = 256;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TOID].Value = null;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Value = null;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Size =  MaxLongRawSize;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_ISINSTANTIABLE].Value = null;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_ISINSTANTIABLE].Size = 256;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPEOWNER].Value = null;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPEOWNER].Size = 256;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPENAME].Value = null;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPENAME].Size = 256;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD].Value = null;
      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD].Value = null;
      // Detaching the connection means a reused command cannot run against a stale connection
      // until a caller sets one again.
      getTypeCmd.Connection = null;

    }
    
    /// <summary>
    /// Resolves the SQL name of the child type found at attribute position idx of parent. Object,
    /// collection and UPT parents each have their own rule. Any other parent, or an object parent
    /// with an unsupported type code, ends in error -7303.
    /// </summary>
    static internal UDTSQLName GetSQLNameFromParent(
      OracleConnection conn,
      UDTNamedType parent, int idx, UDTDbType typeCode)
    {
      if (parent is UDTObjectType)
      {
        UDTObjectType objType = (UDTObjectType)parent;

        // All three checks guard the cache. A missing array, an idx at or past its length, or a
        // null slot falls through to the type-code switch.
        if (objType.m_attributeTypeNames != null &&
            objType.m_attributeTypeNames.Length > idx &&
            objType.m_attributeTypeNames[idx] != null)
        {
          return objType.m_attributeTypeNames[idx];
        }

        // Object, Upt and Ref attributes can carry their own type name, so only these codes
        // trigger a database lookup of the attribute names.
        switch (typeCode)
        {
          case UDTDbType.Object:
          case UDTDbType.Upt:
          case UDTDbType.Ref:
            
            ((UDTObjectType)parent).GetAttrNamesAndTypeNames(conn);
            if (objType.m_attributeTypeNames != null &&
              objType.m_attributeTypeNames.Length > idx &&
              objType.m_attributeTypeNames[idx] != null)
            {
              return objType.m_attributeTypeNames[idx];
            }
            // If the slot is still empty after the lookup, the parent's own name is used as the
            // fallback.
            return parent.m_sqlName;

          default:
            // Opaque and Array attributes take the parent's name without any lookup.
            if (typeCode == UDTDbType.Opaque)
            {
              return objType.m_sqlName;
            }
            else if (typeCode == UDTDbType.Array)
            {
              return objType.m_sqlName;
            }
            // Reached by an object parent with any other type code, for example a scalar code,
            // after tracing the type code.
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDTOther, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.GetSQLNameFromParent,
              new string[] { "Parent TypeName=" + parent.FullTypeName + ", TypeCode=" + typeCode + ", Error=-7303" });
            throw new OracleException(-7303, OracleTraceClassName.UDTNamedType.ToString(), OracleTraceFuncName.GetSQLNameFromParent.ToString(),
              OracleStringResourceManager.GetErrorMesg(50087,
              "(-7303) '" + parent.FullTypeName + "'"), -1);
                      
        }
      }
      else if (parent is UDTCollectionType)
      {
        // For a collection parent, idx is ignored and the name of the element type is returned.
        return UDTCollectionType.GetElementTypeName(conn, (UDTCollectionType)parent);
      }
      else if (parent is UDTUPTType)
      {
        // A UPT parent passes its own name to the child unchanged.
        return parent.m_sqlName;
      }
      
      // Reached for any other parent class. The trace records that parent's runtime type name.
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDTOther, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.GetSQLNameFromParent,
              new string[] { "Parent TypeName=" + parent.FullTypeName + ", Parent Type=" + parent.GetType().FullName + ", Error=-7303" });
      throw new OracleException(-7303, OracleTraceClassName.UDTNamedType.ToString(), OracleTraceFuncName.GetSQLNameFromParent.ToString(),
        OracleStringResourceManager.GetErrorMesg(50087,
        "(-7303) '" + parent.FullTypeName + "'"), -1);
            
    }

    /// <summary>
    /// Looks up the named type for an already parsed object type, passing false as the third
    /// argument. It then registers that type in the connection's cache and returns what
    /// AddUDTTypeToCache returns, not the instance it looked up.
    /// </summary>
    protected static UDTNamedType AddParsedTypeToCache(OracleConnection conn, UDTObjectType parsedType)
    {
      UDTNamedType namedType = UDTObjectType.GetUDTNamedType(conn, parsedType, false);
      namedType = conn.AddUDTTypeToCache(namedType);
      return namedType;
    }

    /// <summary>
    /// Hex-encodes the TOID without separators. For example, the bytes 0x0a and 0xff become "0A-FF"
    /// in BitConverter and then "0AFF". A null array makes BitConverter throw
    /// ArgumentNullException.
    /// </summary>
    internal static string ConvertTOIDToString(byte[] toid)
    {
      return BitConverter.ToString(toid).Replace("-", "").ToUpper();
    }


    /// <summary>
    /// Maps a .NET type's ToString() text to its CustomTypeCode. The static constructor fills it
    /// once, and lookups must use the same text, such as "System.Int32" or
    /// "System.Nullable`1[System.Int32]".
    /// </summary>
    internal static Hashtable s_mapTypeNameToCustTypeCode;

    /// <summary>
    /// Runs once before the type is first used, so the table is complete before any lookup.
    /// </summary>
    static UDTNamedType()
    {
      // The keys are strings rather than Type objects, so callers can look up a type they know
      // only by name.
      s_mapTypeNameToCustTypeCode = new Hashtable();

      s_mapTypeNameToCustTypeCode[typeof(System.Byte).ToString()] = CustomTypeCode.Byte;
      s_mapTypeNameToCustTypeCode[typeof(System.Byte[]).ToString()] = CustomTypeCode.Bytes;
      s_mapTypeNameToCustTypeCode[typeof(System.Char[]).ToString()] = CustomTypeCode.Chars;
      s_mapTypeNameToCustTypeCode[typeof(System.DateTime).ToString()] = CustomTypeCode.DateTime;
      s_mapTypeNameToCustTypeCode[typeof(System.Decimal).ToString()] = CustomTypeCode.Decimal;
      s_mapTypeNameToCustTypeCode[typeof(System.Double).ToString()] = CustomTypeCode.Double;
      s_mapTypeNameToCustTypeCode[typeof(System.Int16).ToString()] = CustomTypeCode.Int16;
      s_mapTypeNameToCustTypeCode[typeof(System.Int32).ToString()] = CustomTypeCode.Int32;
      s_mapTypeNameToCustTypeCode[typeof(System.Int64).ToString()] = CustomTypeCode.Int64;
      s_mapTypeNameToCustTypeCode[typeof(System.Single).ToString()] = CustomTypeCode.Single;
      s_mapTypeNameToCustTypeCode[typeof(System.String).ToString()] = CustomTypeCode.String;
      s_mapTypeNameToCustTypeCode[typeof(System.TimeSpan).ToString()] = CustomTypeCode.TimeSpan;
      s_mapTypeNameToCustTypeCode[typeof(System.Char).ToString()] = CustomTypeCode.Char;
      s_mapTypeNameToCustTypeCode[typeof(System.SByte).ToString()] = CustomTypeCode.SByte;
      s_mapTypeNameToCustTypeCode[typeof(System.UInt16).ToString()] = CustomTypeCode.UInt16;
      s_mapTypeNameToCustTypeCode[typeof(System.UInt32).ToString()] = CustomTypeCode.UInt32;
      s_mapTypeNameToCustTypeCode[typeof(System.UInt64).ToString()] = CustomTypeCode.UInt64;
      // Nullable and array keys use the text Type.ToString() produces. Nullable<Byte>[] is stored
      // under "System.Nullable`1[System.Byte][]", which is a different key from the key for
      // Nullable<Byte>.
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Byte>).ToString()] = CustomTypeCode.ByteNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Byte>[]).ToString()] = CustomTypeCode.BytesNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Char>[]).ToString()] = CustomTypeCode.CharsNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<DateTime>).ToString()] = CustomTypeCode.DateTimeNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Decimal>).ToString()] = CustomTypeCode.DecimalNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Double>).ToString()] = CustomTypeCode.DoubleNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Int16>).ToString()] = CustomTypeCode.Int16Nullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Int32>).ToString()] = CustomTypeCode.Int32Nullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Int64>).ToString()] = CustomTypeCode.Int64Nullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Single>).ToString()] = CustomTypeCode.SingleNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<TimeSpan>).ToString()] = CustomTypeCode.TimeSpanNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<Char>).ToString()] = CustomTypeCode.CharNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<SByte>).ToString()] = CustomTypeCode.SByteNullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<UInt16>).ToString()] = CustomTypeCode.UInt16Nullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<UInt32>).ToString()] = CustomTypeCode.UInt32Nullable;
      s_mapTypeNameToCustTypeCode[typeof(System.Nullable<UInt64>).ToString()] = CustomTypeCode.UInt64Nullable;

      // The provider's own types map to their matching Oracle codes, keyed here by
      // typeof(...).ToString().
      s_mapTypeNameToCustTypeCode[typeof(OracleBFile).ToString()] = CustomTypeCode.OracleBFile;
      s_mapTypeNameToCustTypeCode[typeof(OracleBinary).ToString()] = CustomTypeCode.OracleBinary;
      s_mapTypeNameToCustTypeCode[typeof(OracleBlob).ToString()] = CustomTypeCode.OracleBlob;
      s_mapTypeNameToCustTypeCode[typeof(OracleClob).ToString()] = CustomTypeCode.OracleClob;
      s_mapTypeNameToCustTypeCode[typeof(OracleDate).ToString()] = CustomTypeCode.OracleDate;
      s_mapTypeNameToCustTypeCode[typeof(OracleDecimal).ToString()] = CustomTypeCode.OracleDecimal;
      s_mapTypeNameToCustTypeCode[typeof(OracleIntervalDS).ToString()] = CustomTypeCode.OracleIntervalDS;
      s_mapTypeNameToCustTypeCode[typeof(OracleIntervalYM).ToString()] = CustomTypeCode.OracleIntervalYM;
      s_mapTypeNameToCustTypeCode[typeof(OracleRef).ToString()] = CustomTypeCode.OracleRef;
      s_mapTypeNameToCustTypeCode[typeof(OracleString).ToString()] = CustomTypeCode.OracleString;
      s_mapTypeNameToCustTypeCode[typeof(OracleTimeStamp).ToString()] = CustomTypeCode.OracleTimeStamp;
      s_mapTypeNameToCustTypeCode[typeof(OracleTimeStampLTZ).ToString()] = CustomTypeCode.OracleTimeStampLTZ;
      s_mapTypeNameToCustTypeCode[typeof(OracleTimeStampTZ).ToString()] = CustomTypeCode.OracleTimeStampTZ;
      s_mapTypeNameToCustTypeCode[typeof(OracleXmlType).ToString()] = CustomTypeCode.OracleXmlType; 

      // The same provider types are added again under literal names. When a literal equals the
      // typeof text above, the indexer assignment replaces the entry with the same code instead of
      // throwing, which Hashtable.Add would do.
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleBFile"] = CustomTypeCode.OracleBFile; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleBinary"] = CustomTypeCode.OracleBinary; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleBlob"] = CustomTypeCode.OracleBlob; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleClob"] = CustomTypeCode.OracleClob; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleDate"] = CustomTypeCode.OracleDate; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleDecimal"] = CustomTypeCode.OracleDecimal; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleIntervalDS"] = CustomTypeCode.OracleIntervalDS; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleIntervalYM"] = CustomTypeCode.OracleIntervalYM; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleRef"] = CustomTypeCode.OracleRef; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleString"] = CustomTypeCode.OracleString; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleTimeStamp"] = CustomTypeCode.OracleTimeStamp; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleTimeStampLTZ"] = CustomTypeCode.OracleTimeStampLTZ; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleTimeStampTZ"] = CustomTypeCode.OracleTimeStampTZ; 
      s_mapTypeNameToCustTypeCode["Oracle.ManagedDataAccess.Types.OracleXmlType"] = CustomTypeCode.OracleXmlType; 
 
    }

    protected string m_outputIdt = "  ";

    /// <summary>
    /// Both constructors set this field and CopyProperties replaces it. OwnerName, TypeName and
    /// FullTypeName all read through it.
    /// </summary>
    protected UDTSQLName m_sqlName;
    /// <summary>
    /// Becomes true only after GetMetaData returns in GetNamedTypeMetaData. HasMetaData reads it
    /// under m_metaDataLock.
    /// </summary>
    protected bool m_bHasMetaData;
    protected bool m_bCheckResource;
    protected bool m_bHasResource;
    protected bool m_bIsSupportedAttribute = true;
    protected bool m_bCheckSupportedAttribute;
    /// <summary>
    /// The TOID is taken from the parent's attribute TOIDs in the child constructor, or from the
    /// TOID output in GetCommonMetaData.
    /// </summary>
    protected byte[] m_toid;
    /// <summary>
    /// A single lock per instance serializes both the metadata load and DescribeCustomType.
    /// </summary>
    protected object m_metaDataLock = new object();
    /// <summary>
    /// -1 means not loaded yet, and GetCommonMetaData overwrites it from the VERSION output. Apart
    /// from CopyProperties, this class does not assign m_tdsVersion.
    /// </summary>
    protected int m_version = -1;
    protected int m_tdsVersion = -1;
    protected bool m_bIsInstantiable;
    protected bool m_bIsSubType;
    protected bool m_bIsTDSAttr;


    /// <summary>
    /// Parse cursor for GetAttrType. It gives each created child its attribute position and
    /// advances once per attribute, so it follows the order of the stream. The cursor lives on the
    /// instance between calls.
    /// </summary>
    internal int m_parseIndex;
    /// <summary>
    /// Holds the last opcode that GetAttrType read, including an end marker.
    /// </summary>
    internal int m_parseOpcode;
    internal bool m_endOfAdt;   // used for writing multi-level ADT



    /// <summary>
    /// Appears in the error text that GetNullCustomValue raises when a custom type has no null
    /// object.
    /// </summary>
    protected const string NullPropertyName = "Null";

    /// <summary>
    /// DescribeCustomType fills this from OracleUdt.GetFactory. It stays null when no factory is
    /// registered for the type.
    /// </summary>
    protected object m_customTypeFactory;
    protected System.Type m_customType;
    protected object m_customTypeNullProperty;
    protected bool m_bIsFinalType;
    /// <summary>
    /// Once this is true, DescribeCustomType returns at once, including after a failed factory
    /// lookup.
    /// </summary>
    protected bool m_bIsCustomTypePopulated;

    internal override bool IsUDTType
    {
      get { return true; }
    }

    internal override bool IsXmlType
    {
      get { return false; }
    }

    /// <summary>
    /// Forwards to IsSupportedAttributeType.
    /// </summary>
    internal bool IsSupportedType
    {
      get { return IsSupportedAttributeType; }
    }

    // Accessor property

    internal bool HasMetaData
    {
      get
      {
        // The lock makes this read wait for a metadata load that is running on another thread.
        lock (m_metaDataLock)
        {
          return m_bHasMetaData;
        }
      }
    }

    /// <summary>
    /// Returns -1 until metadata has been loaded.
    /// </summary>
    internal int Version
    {
      get
      {
        return m_version;
      }
    }

    internal string OwnerName
    {
      get
      {
        return m_sqlName.SchemaName;
      }
    }

    internal string TypeName
    {
      get
      {
        return m_sqlName.TypeName;
      }
    }

    internal override string FullTypeName
    {
      get
      {
        return m_sqlName.FullTypeName;
      }
    }

    internal byte[] TOID
    {
      get
      {
        return m_toid;
      }
    }

    internal bool IsFinalType
    {
      get
      {
        return m_bIsFinalType;
      }
    }



      /// <summary>
      /// Maps the internal type code to OracleDbType. Object and Array are cast directly, Opaque
      /// reports Object, and Upt asks the wrapped actual type. Every other code is also cast, so
      /// each UDTDbType value is taken as the OracleDbType with the same number.
      /// </summary>
      internal OracleDbType OraDbType
    {
      get
      {
        if (m_udtDbType == UDTDbType.Object || m_udtDbType == UDTDbType.Array)
        {
          return (OracleDbType)m_udtDbType;
        }
        else if (m_udtDbType == UDTDbType.Opaque)
        {
          return OracleDbType.Object;
        }
        else if (m_udtDbType == UDTDbType.Upt)
        {
          // The cast throws InvalidCastException if an instance coded Upt is not a UDTUPTType.
          return ((UDTUPTType)this).m_actualType.OraDbType; 
        }
        else
        {
          return (OracleDbType)m_udtDbType;
        }
      }
    }


      
    /// <summary>
    /// Builds a type from an explicit schema name and type name without accessing the database.
    /// </summary>
    protected UDTNamedType(string schemaName, string typeName, UDTDbType typeCode) : base(typeCode)
    {
      m_sqlName = new UDTSQLName(schemaName, typeName);
      m_customTypeCode = CustomTypeCode.Udt;

    }

    /// <summary>
    /// Builds the child type for attribute idx of parent. The TOID is copied only when the parent
    /// is an Object with a TOID array long enough to contain idx, otherwise it stays null here.
    /// </summary>
    protected UDTNamedType(OracleConnection conn, UDTNamedType parent, int idx, UDTDbType typeCode) : base(typeCode)
    {
      m_customTypeCode = CustomTypeCode.Udt;

      if (parent.UDTTypeCode == UDTDbType.Object)
      {
        UDTObjectType objType = (UDTObjectType)parent;
        if (objType.m_attributeTOIDs != null &&
            objType.m_attributeTOIDs.Length > idx)
        {
          m_toid = objType.m_attributeTOIDs[idx];
        }
      }

      // Resolving the name may query the database and throws -7303 for an unsupported combination
      // of parent and type code.
      m_sqlName = GetSQLNameFromParent(conn, parent, idx, typeCode);
      
    }


    /// <summary>
    /// Copies the name and the loaded metadata from another instance. Custom-type state, parse
    /// state and the lock are not copied, so this instance still has to run its own
    /// DescribeCustomType.
    /// </summary>
    internal void CopyProperties(UDTNamedType srcType)
    {
      this.m_sqlName = srcType.m_sqlName;
      this.m_bHasMetaData = srcType.m_bHasMetaData;
      this.m_toid = srcType.m_toid;
      this.m_version = srcType.m_version;
      this.m_bIsInstantiable = srcType.m_bIsInstantiable;
      this.m_tdsVersion = srcType.m_tdsVersion;
      this.m_bIsFinalType = srcType.m_bIsFinalType;
      this.m_bIsSubType = srcType.m_bIsSubType;
      this.m_bIsTDSAttr = srcType.m_bIsTDSAttr;
    }

        
    // Methods
    internal void GetNamedTypeMetaData(
      OracleConnection conn ,
      OracleCommand getTypeCmd)
    {
      // Uses double-checked locking. The unlocked test skips the lock once metadata is loaded, and
      // the test inside the lock stops two waiting threads from both querying the database.
      if (!m_bHasMetaData)
      {
        lock (m_metaDataLock)
        {
          if (!m_bHasMetaData)
          {
            // Get TDS and other meta data
            // Populate various type properties
                      
            try
            {   
              // The start and end trace calls are guarded by the private trace level, while the
              // failure trace below always runs.
              if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.GetNamedTypeMetaData, 
                  new String[] { "Getting Meta Data: " + FullTypeName });
  
              string name;
              // IsPublicRole decides which qualified form of the name is sent to the procedure.
              if (m_sqlName.IsPublicRole() == true)
              {
                  name = m_sqlName.QualifiedTypeName;
              }
              else
              {
                  name = m_sqlName.QualifiedFullTypeName;
              }
              getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_FULLTYPENANE].Value = name;

              // Executes on whatever connection the caller attached to getTypeCmd, because this
              // method never assigns conn to it.
              getTypeCmd.ExecuteNonQuery();
              // The function result chooses the path. 0 means the outputs can be used, 24331
              // triggers one retry, and any other value throws.
              int ret = (int)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_RETURNVALUE].Value;

              switch (ret)
              {
                  case 24331 :    // long raw is too small, retry with a blob
                    // Only the TDS bind changes type. A second non-zero result counts as failure
                    // and is not retried again.
                    getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].OracleDbType = OracleDbType.Blob;
                    getTypeCmd.ExecuteNonQuery();
                    ret = (int)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_RETURNVALUE].Value;
                    if ( ret != 0 ) {
                        throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, FullTypeName));
                    }
                    else 
                    {
                        // GetMetaData runs before the flag is set. If it throws, m_bHasMetaData
                        // stays false and a later call tries the load again.
                        GetMetaData(conn, getTypeCmd);
                        m_bHasMetaData = true;
                    }
                    break;
                  case 0 :
                    GetMetaData(conn, getTypeCmd);
                    m_bHasMetaData = true;
                    break;
                  default:
                    // An unexpected result code becomes InvalidOperationException naming the type.
                    // The catch below traces it and throws it again.
                    throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, FullTypeName));
              }                  
            }    
            catch (Exception ex)
            {
              // can't get type meta data
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.GetNamedTypeMetaData,
                new String[] { "Get UDT type Meta Data: {0}, {1}.  Exception Message: {2}", m_sqlName.FullTypeName, Environment.NewLine, ex.Message } );
              // The exception is thrown again after tracing, and the finally block below still
              // runs.
              throw ex;
            }
            finally
            {
              // Cleanup runs after both success and failure so that the shared command is ready
              // for the next type. Any exception raised during cleanup is swallowed so it does not
              // replace the original error.
              try
              {
                // If the retry switched the TDS bind to Blob, the returned LOB is disposed and the
                // type set back to LongRaw, so the next call starts with LongRaw again.
                if (getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].OracleDbType == OracleDbType.Blob)
                {
                  if (getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Value != null && 
                      getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Value is OracleBlob &&
                      !((OracleBlob)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Value).IsNull)
                      ((OracleBlob)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Value).Dispose();
                  getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].OracleDbType = OracleDbType.LongRaw;
                }
                // The TDS value is cleared in every case, including when it was a LONG RAW byte
                // value.
                getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Value = null;

                // Each returned ref cursor is disposed when present and not null, and its value is
                // then cleared so no cursor from this call remains on the command.
                if (getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD].Value != null && 
                  getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD].Value is OracleRefCursor &&
                  !((OracleRefCursor)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD].Value).IsNull)
                  ((OracleRefCursor)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD].Value).Dispose();
                getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD].Value = null;
                
                if (getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD].Value != null && 
                  getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD].Value is OracleRefCursor &&
                  !((OracleRefCursor)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD].Value).IsNull)
                  ((OracleRefCursor)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD].Value).Dispose();
                getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD].Value = null;
              }
              catch   //  exists for FxCop so this only needs to be caught with Exception type.
              {
              }
              
              if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.GetNamedTypeMetaData,
                  new String[] { "Done Getting Meta Data: " + FullTypeName });
            }
          }
        }
      }
    }

    /// <summary>
    /// Reads the outputs that every named type shares: the TOID bytes, the version, and whether
    /// INSTANTIABLE equals "YES" ignoring case. It only reads outputs, so it must run after
    /// getTypeCmd has executed.
    /// </summary>
    protected void GetCommonMetaData(
      OracleConnection conn ,
      OracleCommand getTypeCmd)
    {
      m_toid = (byte[])getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TOID].Value;
      
      m_version = (int)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_VERSION].Value;
      
      // A null value or any other string, such as "NO", makes string.Compare return non-zero and
      // leaves the type non-instantiable.
      if (string.Compare((string)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_ISINSTANTIABLE].Value, "YES", true) == 0)
      {
        m_bIsInstantiable = true;
      }
      else
      {
        m_bIsInstantiable = false;
      }
    }

    /// <summary>
    /// Empty in this class. GetNamedTypeMetaData calls it after the procedure returns 0, so
    /// subclasses read their own outputs here.
    /// </summary>
    protected virtual void GetMetaData(
      OracleConnection conn ,
      OracleCommand getTypeCmd)
    {
    }
        
    // Parser
    internal UDTBasedType GetAttrType(
      OracleConnection conn ,
      UDTTDSReader tdsReader)
    {
      
      // KOPT_OP_SUBTYPE_MARKER, KOPT_OP_EMBADT_INFO can
      // appear in any place, there
      while (true)
      {
        // Keeps reading until the byte is not a marker. 43 is skipped alone, and 44 is skipped
        // together with the single byte after it. For example, the bytes 43, 44, 7, 2 skip the
        // first three and stop at 2, which is DATE.
        m_parseOpcode = tdsReader.ReadByte();
        if (m_parseOpcode == UDTNamedType.KOPT_OP_SUBTYPE_MARKER)
        {
          continue;
        }
        else if (m_parseOpcode == UDTNamedType.KOPT_OP_EMBADT_INFO)
        {
          tdsReader.ReadByte();
          continue;
        }
        else
        {
          break;
        }
      }

      // End markers return null without advancing m_parseIndex, and null is the only sign of an
      // end marker. Every other handled case creates the child from the stream and advances
      // m_parseIndex by one.
      switch(m_parseOpcode)
      {
        case UDTNamedType.KOPT_OP_ENDEMBADT:
        case UDTNamedType.KOPT_OP_ENDADT:
          return null;            
        case UDTNamedType.KOPM_OTS_DATE:      // DateTime

          // Each child receives the current m_parseIndex as its position, before the increment, so
          // the first attribute is created with the starting value.
          UDTDateType vDate = (UDTDateType)UDTDateType.CreateFromTDS(
            conn,
            UDTDbType.Date, m_parseIndex, tdsReader);
          m_parseIndex ++;
          return vDate;
                
        case UDTNamedType.KOPM_OTS_SQL_VARCHAR2:    // VARCHAR
          
          UDTCharType vVarChar = (UDTCharType)UDTCharType.CreateFromTDS(
            conn,
            UDTDbType.Varchar2, m_parseIndex, tdsReader);
          m_parseIndex ++;
          return vVarChar;
                
        case UDTNamedType.KOPM_OTS_SQL_CHAR:    // Char
          
          UDTCharType vChar = (UDTCharType)UDTCharType.CreateFromTDS(
            conn,
            UDTDbType.Char, m_parseIndex, tdsReader);
          m_parseIndex++;
          return vChar;
                    
        case UDTNamedType.KOPM_OTS_NUMBER:    // Number 
          
          // NUMBER and DECIMAL both produce UDTNumberType and differ only in the UDTDbType passed,
          // Number or Numeric. DOUBLE below uses the same class with Double.
          UDTNumberType vNumber = (UDTNumberType)UDTNumberType.CreateFromTDS(
            conn,
            UDTDbType.Number, m_parseIndex, tdsReader);
          m_parseIndex++;
          return vNumber;

        case UDTNamedType.KOPM_OTS_DECIMAL:    // Decimal
          
          UDTNumberType vDecimal = (UDTNumberType)UDTNumberType.CreateFromTDS(
            conn,
            UDTDbType.Numeric, m_parseIndex, tdsReader);
          m_parseIndex++;
          return vDecimal;
                      
        case UDTNamedType.KOPM_OTS_DOUBLE:    // Double

          UDTNumberType vDouble = (UDTNumberType)UDTNumberType.CreateFromTDS(
            conn,
            UDTDbType.Double, m_parseIndex, tdsReader);
          m_parseIndex++;
          return vDouble;
                    
        case UDTNamedType.KOPM_OTS_FLOAT:     // Float

          // FLOAT, BFLOAT and BDOUBLE each have their own class and pass no UDTDbType.
          UDTFloatType vFloat = (UDTFloatType)UDTFloatType.CreateFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return vFloat;
                    
        case UDTNamedType.KOPM_OTS_BFLOAT:     // BFloat

          UDTBFloatType vBFloat = (UDTBFloatType)UDTBFloatType.CreateFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return vBFloat;
                    
        case UDTNamedType.KOPM_OTS_BDOUBLE:    // BDouble

          UDTBDoubleType vBDouble = (UDTBDoubleType)UDTBDoubleType.CreateFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return vBDouble;
                        
        case UDTNamedType.KOPM_OTS_RAW:       // Raw

          UDTRawType raw = (UDTRawType) UDTRawType.CreateFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex ++;
          return raw;
          
        case UDTNamedType.KOPM_OTS_BFILE:    // BFile

          UDTBFileType bFile = (UDTBFileType) UDTBFileType.CreateFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return bFile;
                
        case UDTNamedType.KOPM_OTS_CLOB:     // Clob 
          {
          // Charset form 1 is the default. Form 2 is chosen only when the attribute or element
          // type name is exactly "NCLOB", because Equals is case-sensitive.
          int targetCSForm = 1;
          if (this is UDTObjectType)
          {
            UDTObjectType objType = (UDTObjectType)this;
            if (objType.m_attributeTypeNames != null &&
              objType.m_attributeTypeNames.Length > m_parseIndex)
            {
              if ("NCLOB".Equals(objType.m_attributeTypeNames[m_parseIndex].FullTypeName))
              {
                targetCSForm = 2;
              }
              else
              {
                targetCSForm = 1;
              }                
            }
            else
            {
              // The attribute names are fetched on demand. If they are still missing afterwards,
              // the default form 1 is kept.
              objType.GetAttrNamesAndTypeNames(conn);
              if (objType.m_attributeTypeNames != null &&
                objType.m_attributeTypeNames.Length > m_parseIndex)
              {
                if ("NCLOB".Equals(objType.m_attributeTypeNames[m_parseIndex].FullTypeName))
                {
                  targetCSForm = 2;
                }
                else
                {
                  targetCSForm = 1;
                }
              }
            }
          }
          else if (this is UDTCollectionType)
          {
            UDTCollectionType collType = (UDTCollectionType)this;
            // For a collection, the element type decides the form, whatever the value of
            // m_parseIndex.
            UDTSQLName collSqlName = UDTCollectionType.GetElementTypeName(conn, collType);
            if ("NCLOB".Equals(collSqlName.FullTypeName))
            {
              targetCSForm = 2;
            }
            else
            {
              targetCSForm = 1;
            }
          }
                    
          // The chosen form is passed to the CLOB child together with the usual position and
          // reader.
          UDTClobType vClob = (UDTClobType)UDTClobType.CreateFromTDS(
            conn,
            targetCSForm, m_parseIndex, tdsReader);
          m_parseIndex++;
          return vClob;
          }
          
        case UDTNamedType.KOPM_OTS_BLOB:     // Blob

          UDTBlobType vBlob = (UDTBlobType)UDTBlobType.CreateFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return vBlob;
                        
        case UDTNamedType.KOPM_OTS_STAMP:     // TimeStamp

          UDTTimeStampType vStamp = UDTTimeStampType.CreateTimeStampFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return vStamp;

        case UDTNamedType.KOPM_OTS_TZSTAMP:     // TimeStampTZ

          UDTTimeStampTZType vStampTZ = UDTTimeStampTZType.CreateFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return vStampTZ;
                        
        case UDTNamedType.KOPM_OTS_IMPTZSTAMP:     // ImpTimestampTZ   

          UDTTimeStampLTZType vStampLTZ = UDTTimeStampLTZType.CreateTimeStampLTZFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return vStampLTZ;
                        
        case UDTNamedType.KOPM_OTS_INTERVAL:     

          UDTIntervalType interval = UDTIntervalType.CreateIntervalFromTDS(
            conn,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return interval;
                        
        case UDTNamedType.KOPM_OTS_REF:     // REF

          // REF, embedded object, collection and UPT children receive this instance as their
          // parent, while the scalar children get only the connection, position and reader.
          UDTRefType udtRef = UDTRefType.CreatedFromTDS(
            conn, this,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return udtRef;
                    
        case UDTNamedType.KOPT_OP_STARTEMBADT:     // start embeded ADT

          // Opcode 39 starts the embedded object. This is the only call that passes true as the
          // last argument.
          UDTObjectType vObject = (UDTObjectType) UDTObjectType.CreatedFromTDS(
            conn, this,
            m_parseIndex, tdsReader, true);  // use toid presented
          m_parseIndex++;
          return vObject;
          
        case UDTNamedType.KOPM_OTS_COLLECTION:     // Collection

          UDTCollectionType vCollection = (UDTCollectionType) UDTCollectionType.CreatedFromTDS(
            conn, this,
            m_parseIndex, tdsReader);
          m_parseIndex++;
          return vCollection;
                    
        case UDTNamedType.KOPM_OTS_UPT:     // Unpickable Type

          UDTUPTType udtUPT = (UDTUPTType) UDTUPTType.CreatedFromTDS(
            conn, this,
            m_parseIndex, tdsReader);
          m_parseIndex ++;
          return udtUPT;                
                    
        // Any other byte ends the parse with -7301. This includes defined codes that have no case
        // here, such as VARRAY, LOB, ROWID and the unsigned integer codes.
        default:
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDTOther, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.GetAttrType,
                new String[] { "Parse Code=" + m_parseOpcode + ", TypeName=" + m_sqlName.FullTypeName + ", Error=-7301" });
          throw new OracleException(-7301, OracleTraceClassName.UDTNamedType.ToString(), OracleTraceFuncName.GetAttrType.ToString(),
            OracleStringResourceManager.GetErrorMesg(50087,
            "(-7301) '" + m_sqlName.FullTypeName + "'"), -1);
                   
      }
    }
    
    /// <summary>
    /// Forwards to the owner comparison in m_sqlName.
    /// </summary>
    internal bool IsSameOwner(
      OracleConnection conn
      )
    {
      return m_sqlName.IsSameOwner(conn);
    }

    // CUSTOM OBJECT code

    internal System.Type GetCustomType(
      OracleConnection conn)
    {
      // Failures are swallowed so the caller always gets a type back.
      try
      {
        DescribeCustomType(conn);
      }
      catch  //  exists for FxCop so this only needs to be caught with Exception type.
      {
        // Just eat it - intentional
      }
      if (m_customType == null)
      {
        // typeof(object) is stored as well as returned, so later calls keep returning it without
        // trying again.
        m_customType = typeof(object);
      }
      return m_customType;
    }
      
    /// <summary>
    /// Returns null when describing fails, when no factory exists, or when the factory is an array
    /// factory rather than IOracleCustomTypeFactory. Any error thrown by CreateObject is also
    /// swallowed.
    /// </summary>
    internal IOracleCustomType CreateCustomObject(
      OracleConnection conn)
    {
      IOracleCustomType custObject = null;
      try
      {
        DescribeCustomType(conn);
        if (m_customTypeFactory != null &&
          m_customTypeFactory is IOracleCustomTypeFactory)
        {
          custObject = ((IOracleCustomTypeFactory)m_customTypeFactory).CreateObject();
        }
              
      }
      catch  //  exists for FxCop so this only needs to be caught with Exception type.
      {
      }
      return custObject;
    }

    /// <summary>
    /// Can return null or an array factory. Errors raised while describing the type are swallowed.
    /// </summary>
    internal object GetCustomTypeFactory(
      OracleConnection conn)
    {
      try
      {
        DescribeCustomType(conn);
      }
      catch  //  exists for FxCop so this only needs to be caught with Exception type.
      {
      }
      return m_customTypeFactory;
    }

    internal virtual void DescribeCustomType(
      OracleConnection conn)
    {
      // The body runs only while m_bIsCustomTypePopulated is false.
      if (m_bIsCustomTypePopulated == false ||
        m_bIsCustomTypePopulated == false)
      {
        lock (m_metaDataLock)
        {
          try
          {
            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.DescribeCustomType, 
                new String[] { "Describe custom type: " + FullTypeName });
            // Metadata is loaded through the connection before the factory lookup and before the
            // type-specific describe step.
            if (HasMetaData == false)
            {
              conn.GetUDTTypeMetaData(this);
            }

            // The factory is looked up by type name, owner and the connection's DataSource, so the
            // same type on another data source can map to a different factory.
            m_customTypeFactory = OracleUdt.GetFactory(this.TypeName, this.OwnerName, conn.DataSource);
            
            // The factory must implement IOracleCustomTypeFactory or IOracleArrayTypeFactory. The
            // flag is set before throwing, so later calls skip the body, and callers such as
            // GetCustomType fall back to their defaults.
            if (m_customTypeFactory == null ||
                  (m_customTypeFactory is IOracleCustomTypeFactory == false &&
                    m_customTypeFactory is IOracleArrayTypeFactory == false)) 
            {
              m_bIsCustomTypePopulated = true;
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.DescribeCustomType, 
                new String[] { "Can't find custom factory for " + FullTypeName });
              throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(50071,"'"+FullTypeName+"'"));
            }
                  
            // The flag is set only after this type-specific step returns. An exception here leaves
            // it false, so the next call describes the type again.
            DescribeCustomType(m_customTypeFactory, conn);            
            m_bIsCustomTypePopulated = true;
          }
          finally
          {
            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.DescribeCustomType,
                new String[] { "Done Describe custom type: " + FullTypeName });
          }
        }
      }
    }
    /// <summary>
    /// Empty in this class. It receives a factory that has already been checked to implement one of
    /// the two factory interfaces.
    /// </summary>
    protected virtual void DescribeCustomType(object customTypeFactory,
      OracleConnection conn)
    {
    }


    /// <summary>
    /// Both CreateUDTInstance overloads reject every call with -7350 in this class, so a subclass
    /// that supports instances must override them.
    /// </summary>
    internal virtual IUDTPickleNamedInst CreateUDTInstance(
      OracleConnection conn, 
      IUDTPickleNamedInst pickleNamedInst, UDTPickleContextReader udtImageReader)
    {
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDTOther, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.CreateUDTInstance,
        new String[] { "TypeName=" + FullTypeName + ", Error=-7350" });
      throw new OracleException(-7350, OracleTraceClassName.UDTNamedType.ToString(), OracleTraceFuncName.CreateUDTInstance.ToString(),
          OracleStringResourceManager.GetErrorMesg(50087,
          "(-7350) '" + FullTypeName + "'"), -1);
                   
    }
    
    internal virtual IUDTCustomNamedInst CreateUDTInstance(
      OracleConnection conn, 
      IOracleCustomType customInstance)
    {
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDTOther, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.CreateUDTInstance, 
        new String[] { "TypeName=" + FullTypeName + ", Error=-7350" });
      throw new OracleException(-7350, OracleTraceClassName.UDTNamedType.ToString(), OracleTraceFuncName.CreateUDTInstance.ToString(),
          OracleStringResourceManager.GetErrorMesg(50087,
          "(-7350) '" + FullTypeName + "'"), -1);     
    }

    
    /// <summary>
    /// Returns the null object gathered by the describe step. If there is none, the error names the
    /// custom type and its Null property when a type is known, and otherwise reports the missing
    /// factory.
    /// </summary>
    internal override object GetNullCustomValue(
      OracleConnection conn,
      CustomTypeCode customTypeCode)
    {
      try 
      {
        // Errors are swallowed here so that the checks below decide which message is raised.
        DescribeCustomType(conn);
      }
      catch  //  exists for FxCop so this only needs to be caught with Exception type.
      {
      }
      if (m_customTypeNullProperty != null)
        return m_customTypeNullProperty;
      else if (m_customType != null)
        throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(50072, 
          "'" + m_customType.FullName + "'", "'" + NullPropertyName + "'"));
      else
        throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(50071, "'"+FullTypeName+"'"));

    }
    
    /// <summary>
    /// Throws -7350 for every input in this class.
    /// </summary>
    internal override object GetCustomValue(
      OracleConnection conn,
      CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
    {
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDTOther, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.GetCustomValue, 
        new String[] { "TypeName=" + FullTypeName + ", Error=-7350" });
      throw new OracleException(-7350, OracleTraceClassName.UDTNamedType.ToString(), OracleTraceFuncName.GetCustomValue.ToString(),
          OracleStringResourceManager.GetErrorMesg(50087,
          "(-7350) '" + FullTypeName + "'"), -1); 
    }

    /// <summary>
    /// Both WriteJson overloads throw -7350 in this class, and their traces and exceptions use the
    /// GetCustomValue function name.
    /// </summary>
    internal override void WriteJson(
      OracleConnection conn,
      Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDTOther, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.GetCustomValue, 
        new String[] { "TypeName=" + FullTypeName + ", Error=-7350" });
      throw new OracleException(-7350, OracleTraceClassName.UDTNamedType.ToString(), OracleTraceFuncName.GetCustomValue.ToString(),
          OracleStringResourceManager.GetErrorMesg(50087,
          "(-7350) '" + FullTypeName + "'"), -1); 
    }

    internal override void WriteJson(
      OracleConnection conn,
      Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDTOther, OracleTraceClassName.UDTNamedType, OracleTraceFuncName.GetCustomValue, 
        new String[] { "TypeName=" + FullTypeName + ", Error=-7350" });
      throw new OracleException(-7350, OracleTraceClassName.UDTNamedType.ToString(), OracleTraceFuncName.GetCustomValue.ToString(),
          OracleStringResourceManager.GetErrorMesg(50087,
          "(-7350) '" + FullTypeName + "'"), -1); 
    }

    /// <summary>
    /// Equivalent to returning IsNullValue directly. conn is not used.
    /// </summary>
    internal override bool IsNullCustomValue(OracleConnection conn, int attrIndex, object value, 
      object udtStatusArray)
    {
      if (IsNullValue(attrIndex, value, udtStatusArray))
      {
        return true;
      }
      else
      {
        return false;
      }
    }
        
    /// <summary>
    /// A null named type is pickled as an atomic null, and the method returns what the writer
    /// returns.
    /// </summary>
    internal override Int32 PickleNull(
      UDTPickleContextWriter ctx)
    {
      return ctx.WriteAtomicNull();
    }        


            
  }
}
