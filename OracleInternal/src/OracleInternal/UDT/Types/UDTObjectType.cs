/*
 * Describes an Oracle object type: its attribute names, attribute types and TOIDs, its supertype
 * and its subtypes. It also converts between pickled images and instance objects in both
 * directions. GetMetaData reads a type-shape command's output parameters, then ParseTDS and
 * ParseTypeInfo walk the TDS bytes to build m_attributeTypes. Attribute names come either from
 * that command's cursor or, lazily, from data dictionary queries tried in a fixed order. Subtype
 * names and resolved subtype objects are filled lazily into dictionaries guarded by
 * m_metaDataLock. Reading goes CreateUDTInstance → UnpickleObject → GetRealInstType, with
 * attributes read through CreateAttrInstance/UnpickleAttrInst; writing goes Pickle →
 * Pickle81Prefix → PickleObjectAttributes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text.Json;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using OracleInternal.Common;
using OracleInternal.UDT.Common;

namespace OracleInternal.UDT.Types
{
  /// <summary>
  /// Object-type descriptor shared through the connection's type cache calls (AddParsedTypeToCache,
  /// GetUDTTypeFromCache, GetUDTTypeMetaData), so its lazily filled members may be read by several
  /// callers at once; writers of the subtype and attribute-name state take m_metaDataLock.
  /// </summary>
  internal class UDTObjectType : UDTNamedType
  {

    #region SQL_Definition

    /// <summary>
    /// Each attribute query returns ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME, ATTR_TYPE_OWNER in that
    /// order, sorted by ATTR_NO, because GetAttrNamesAndTypeNames(reader) reads columns 1 to 3 by
    /// position and the row order becomes the attribute index.
    /// </summary>
    private static string SQL_GetAttrFromCurrentUser = "SELECT ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME, ATTR_TYPE_OWNER FROM USER_TYPE_ATTRS WHERE TYPE_NAME = :1 ORDER BY ATTR_NO";
    /// <summary>
    /// Follows the current user's private synonym chain from :1. CONNECT BY NOCYCLE makes a cyclic
    /// chain end instead of failing, and the UNION with :2 also matches a type whose own name was
    /// given.
    /// </summary>
    private static string SQL_GetAttrFromCurrentUserAndCurrentSynonym = "SELECT ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME, ATTR_TYPE_OWNER FROM USER_TYPE_ATTRS WHERE TYPE_NAME in (SELECT TABLE_NAME FROM USER_SYNONYMS START WITH SYNONYM_NAME = :1 CONNECT BY NOCYCLE PRIOR TABLE_NAME = SYNONYM_NAME UNION SELECT :2 FROM DUAL) ORDER BY ATTR_NO";
    /// <summary>
    /// Same walk through PUBLIC synonyms, where each step must also keep TABLE_OWNER equal to
    /// OWNER; the UNION with :2 again covers the plain type name.
    /// </summary>
    private static string SQL_GetAttrFromCurrentUserAndPublicSynonym = "SELECT ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME, ATTR_TYPE_OWNER FROM USER_TYPE_ATTRS WHERE TYPE_NAME IN (SELECT TABLE_NAME FROM ALL_SYNONYMS START WITH SYNONYM_NAME = :1 AND  OWNER = 'PUBLIC' CONNECT BY NOCYCLE PRIOR TABLE_NAME = SYNONYM_NAME AND TABLE_OWNER = OWNER UNION SELECT :2  FROM DUAL) ORDER BY ATTR_NO";
    /// <summary>
    /// PL/SQL block: bulk-collects the private synonym chain, takes the target name and owner from
    /// its last row, and opens ref cursor :2 over ALL_TYPE_ATTRS for that owner. If the chain is
    /// empty, l_syntown stays NULL, so the OWNER comparison matches nothing and the cursor is
    /// empty.
    /// </summary>
    private static string SQL_GetAttrFromOtherUserAndCurrentSynonym = "DECLARE CURSOR usyn_cur IS SELECT table_name, table_owner from user_synonyms; TYPE table_name_type IS TABLE OF usyn_cur%ROWTYPE; table_names table_name_type; lastrow BINARY_INTEGER := null; l_syntname user_synonyms.table_name%TYPE; l_syntown  user_synonyms.table_owner%TYPE; BEGIN SELECT TABLE_NAME, TABLE_OWNER BULK COLLECT INTO table_names FROM USER_SYNONYMS START WITH SYNONYM_NAME = :1 CONNECT BY NOCYCLE PRIOR TABLE_NAME = SYNONYM_NAME; IF table_names.LAST IS NOT NULL THEN   lastrow := table_names.LAST;   l_syntname := table_names(lastrow).table_name;   l_syntown :=  table_names(lastrow).table_owner; END IF; OPEN :2 FOR SELECT  ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME, ATTR_TYPE_OWNER   FROM ALL_TYPE_ATTRS  A   WHERE (TYPE_NAME = l_syntname OR TYPE_NAME = :3)  AND  A.OWNER = l_syntown   ORDER BY ATTR_NO; END;";
    /// <summary>
    /// Direct lookup by owner (:1) and type name (:2) in ALL_TYPE_ATTRS.
    /// </summary>
    private static string SQL_GetAttrFromOtherUser = "SELECT ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME, ATTR_TYPE_OWNER FROM ALL_TYPE_ATTRS WHERE OWNER = :1 AND TYPE_NAME = :2 ORDER BY ATTR_NO";
    /// <summary>
    /// Resolves owner and name through ALL_SYNONYMS with two scalar subqueries; both :1 and :2
    /// receive the same type name.
    /// </summary>
    private static string SQL_GetAttrFromOtherUserAndAllSynonym = "SELECT ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME, ATTR_TYPE_OWNER FROM ALL_TYPE_ATTRS WHERE OWNER = (SELECT TABLE_OWNER FROM ALL_SYNONYMS WHERE SYNONYM_NAME=:1) AND TYPE_NAME = (SELECT TABLE_NAME FROM ALL_SYNONYMS WHERE SYNONYM_NAME=:2) ORDER BY ATTR_NO";
    /// <summary>
    /// PL/SQL block: follows the PUBLIC synonym chain to a row whose target is a type, keeps its
    /// name and owner with SELECT INTO, and opens ref cursor :2 over that type's attributes. SELECT
    /// INTO raises an error when no row or several rows match.
    /// </summary>
    private static string SQL_GetAttrFromOtherUserAndPublicSynonym = "DECLARE   the_owner VARCHAR2(100);   the_type  VARCHAR2(100); begin  SELECT TABLE_NAME, TABLE_OWNER INTO THE_TYPE, THE_OWNER  FROM ALL_SYNONYMS  WHERE TABLE_NAME IN (SELECT TYPE_NAME FROM ALL_TYPES)  START WITH SYNONYM_NAME = :1 AND OWNER = 'PUBLIC'  CONNECT BY NOCYCLE PRIOR TABLE_NAME = SYNONYM_NAME AND TABLE_OWNER = OWNER; OPEN :2 FOR SELECT ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME,  ATTR_TYPE_OWNER FROM ALL_TYPE_ATTRS  WHERE TYPE_NAME = THE_TYPE and OWNER = THE_OWNER; END;";
    /// <summary>
    /// TOID lookup limited to the connected user's types, joined on type name.
    /// </summary>
    private static string SQL_GetAttrFromCurrentUserByTOID = "SELECT ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME, ATTR_TYPE_OWNER FROM USER_TYPE_ATTRS a, USER_TYPES b WHERE b.TYPE_OID = :1 AND a.TYPE_NAME = b.TYPE_NAME ORDER BY ATTR_NO";
    /// <summary>
    /// TOID lookup over all visible types; the join also matches OWNER so same-named types in other
    /// schemas are not mixed in.
    /// </summary>
    private static string SQL_GetAttrFromAllUserByTOID = "SELECT ATTR_NO, ATTR_NAME, ATTR_TYPE_NAME, ATTR_TYPE_OWNER FROM ALL_TYPE_ATTRS a, ALL_TYPES b WHERE b.TYPE_OID = :1 AND a.TYPE_NAME = b.TYPE_NAME AND a.OWNER = b.OWNER ORDER BY ATTR_NO";
    /// <summary>
    /// Maps a TOID to its owner and type name; used by GetSQLNameFromTOID.
    /// </summary>
    private static string SQL_GetSQLNameFromAllTypeDictByTOID = "SELECT OWNER, TYPE_NAME FROM ALL_TYPES WHERE TYPE_OID = :1";
    /// <summary>
    /// Lists the types whose supertype is :1 in owner :2; GetSubTypeNames binds the name first and
    /// the owner second.
    /// </summary>
    private static string SQL_GetSubTypesFromAllTypeDict = "SELECT OWNER, TYPE_NAME FROM ALL_TYPES WHERE SUPERTYPE_NAME = :1 and SUPERTYPE_OWNER = :2";


    #endregion

    /// <summary>
    /// Attribute names in ATTR_NO order; position i names the same attribute as
    /// m_attributeTypes[i], which WriteJsonAttributes relies on.
    /// </summary>
    internal string[] m_attributeNames;
    /// <summary>
    /// Attribute types parsed from TDS by ParseTypeInfo; a null value tells ParseTDS the attribute
    /// section still has to be parsed. A single entry may mark a collection, XML or opaque wrapper
    /// (see IsCollection/IsXml/IsOpaque).
    /// </summary>
    internal UDTBasedType[] m_attributeTypes;
    /// <summary>
    /// Type name of each attribute, aligned with m_attributeNames.
    /// </summary>
    internal UDTSQLName[]       m_attributeTypeNames;
    /// <summary>
    /// Name-to-position lookup built from m_attributeNames; null when there are no names, because
    /// CreateAttrNameMapping returns null for an empty array.
    /// </summary>
    internal AttrIndexByName m_attrNameToIndex;
    /// <summary>
    /// TOID bytes per attribute, taken from column 6 of the type-shape attribute cursor.
    /// </summary>
    internal byte[][] m_attributeTOIDs;
    /// <summary>
    /// Supertype name; stays null unless the type-shape command returned a non-null supertype name.
    /// </summary>
    internal UDTSQLName m_superTypeName;
    /// <summary>
    /// Keys are full subtype names; a value stays null until GetSubType resolves and stores the
    /// type object for that name.
    /// </summary>
    internal Dictionary<string, UDTObjectType> m_subTypeNames;
    /// <summary>
    /// Cache from a TOID's string form to the subtype name resolved for it, filled by
    /// GetSubTypeName.
    /// </summary>
    internal Dictionary<string, UDTSQLName> m_subTypeTOIDs;
    /// <summary>
    /// Set to true by GetSubTypeNames only after its dictionary query has been read to the end, so
    /// a failed query is retried on the next call.
    /// </summary>
    internal bool m_bGetSubTypeNames;


    /// <summary>
    /// Builds the type of attribute index of parent from the running TDS reader. ParseTypeInfo
    /// consumes the nested attribute opcodes from the same reader, so the caller continues right
    /// after them. The object actually returned comes from AddParsedTypeToCache and may be an
    /// already cached instance, so callers must use the return value.
    /// </summary>
    internal static UDTObjectType CreatedFromTDS(OracleConnection conn, UDTNamedType parent,
                                                 int index, UDTTDSReader tds, bool bEmbedded)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry), OracleTraceClassName.UDTObjectType,
                    OracleTraceFuncName.CreatedFromTDS, "Parent type is {0}", parent.FullTypeName);
      }
      // Declared outside the try so the exit trace in finally can report the child name, or an
      // empty string if construction failed.
      UDTObjectType retVal = null;

      try
      {
        retVal = new UDTObjectType(conn, parent, index);

        retVal.ParseTypeInfo(conn, index, tds);

        // A type embedded in its parent's TDS is fixed as final, instantiable and not a subtype,
        // overriding whatever ParseTypeInfo left.
        if (bEmbedded)
        {
          retVal.m_bIsFinalType = true;
          retVal.m_bIsInstantiable = true;
          retVal.m_bIsSubType = false;
        }

        retVal = (UDTObjectType)AddParsedTypeToCache(conn, retVal);

        return retVal;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit), OracleTraceClassName.UDTObjectType,
                      OracleTraceFuncName.CreatedFromTDS, "Parent type is {0}.  Child Type is {1}",
                      parent.FullTypeName,
                      retVal != null ? retVal.FullTypeName : String.Empty);
        }
      }

    }

    /// <summary>
    /// Creates the descriptor without parsing anything; attributes stay null until ParseTDS or
    /// GetMetaData fills them.
    /// </summary>
    internal static UDTObjectType Create(OracleConnection conn, UDTNamedType parent, int idx)
    {
      return new UDTObjectType(conn, parent, idx);
    }

    /// <summary>
    /// True when the parsed shape has exactly one attribute and that attribute is a collection
    /// type, the form a collection takes when parsed as an object.
    /// </summary>
    internal static bool IsCollection(UDTObjectType udtType)
    {
      return (udtType.m_attributeTypes != null) && (udtType.m_attributeTypes.Length == 1) &&
             (udtType.m_attributeTypes[0] is UDTCollectionType);
    }

    /// <summary>
    /// True for a single-attribute shape whose header flag set m_bIsTDSAttr in ParseTDS and whose
    /// attribute is a UPT wrapper around an opaque type.
    /// </summary>
    internal static bool IsOpaque(UDTObjectType udtType)
    {
      return (udtType.m_attributeTypes != null) && (udtType.m_attributeTypes.Length == 1) && udtType.m_bIsTDSAttr &&
             (udtType.m_attributeTypes[0] is UDTUPTType) &&
             (((UDTUPTType)udtType.m_attributeTypes[0]).m_actualType is UDTOpaqueType);
    }

    /// <summary>
    /// Same test as IsOpaque, but the wrapped type must be an XML type.
    /// </summary>
    internal static bool IsXml(UDTObjectType udtType)
    {
      return (udtType.m_attributeTypes != null) && (udtType.m_attributeTypes.Length == 1) && udtType.m_bIsTDSAttr &&
             (udtType.m_attributeTypes[0] is UDTUPTType) &&
             (((UDTUPTType)udtType.m_attributeTypes[0]).m_actualType is UDTXmlType);
    }

    /// <summary>
    /// Unwraps an object shape into the type it stands for. Collection is tested first, then XML,
    /// then opaque; any other shape returns udtType unchanged. For an opaque shape that is not top
    /// level, retVal stays null and null is returned.
    /// </summary>
    internal static UDTNamedType GetUDTNamedType(OracleConnection conn, UDTObjectType udtType, bool bIsTopLevel)
    {
      if (IsCollection(udtType) || IsXml(udtType) || IsOpaque(udtType))
      {
        UDTNamedType retVal = null;

        if (IsCollection(udtType))
        {
          // The collection attribute becomes the result and takes over properties from the
          // wrapping object through CopyProperties.
          retVal = (UDTNamedType)udtType.m_attributeTypes[0];
          retVal.CopyProperties(udtType);
          if (ProviderConfig.m_bTraceLevelPrivate)
          {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
                        OracleTraceFuncName.GetUDTNamedType, "{0} Collection type is created from Object Parsed Type", udtType.FullTypeName);
          }
        }
        else if (IsXml(udtType))
        {
          // The XML type is returned as it is, without copying the wrapper's properties.
          retVal = ((UDTUPTType)udtType.m_attributeTypes[0]).m_actualType;
          if (ProviderConfig.m_bTraceLevelPrivate)
          {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
                        OracleTraceFuncName.GetUDTNamedType, "{0} XMLType type is created from Object Parsed Type", udtType.FullTypeName);
          }
        }
        else
        {
          UDTOpaqueType opaqueType = (UDTOpaqueType)((UDTUPTType)udtType.m_attributeTypes[0]).m_actualType;
          // Only a top-level opaque shape is resolved; otherwise nothing is assigned.
          if (bIsTopLevel)
          {
            // An opaque type whose full name UDTOpaqueType.IsXml accepts is fetched as an XML type
            // by owner and name instead of being returned as opaque.
            if (UDTOpaqueType.IsXml(udtType.FullTypeName))
            {
              retVal = UDTXmlType.GetUDTXmlType(conn, udtType.OwnerName, udtType.TypeName);
            }
            else
            {
              retVal = opaqueType;
              retVal.CopyProperties(udtType);
            }
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
                          OracleTraceFuncName.GetUDTNamedType, "{0} Opaque type is created from Object Parsed Type", udtType.FullTypeName);
            }
          }
        }

        return retVal;
      }

      return udtType;
    }

    /// <summary>
    /// Looks up owner and type name for a TOID with one dictionary query. With no matching row,
    /// both parts stay empty strings and a UDTSQLName is still returned, never null; a NULL owner
    /// also becomes an empty schema.
    /// </summary>
    internal static UDTSQLName GetSQLNameFromTOID(OracleConnection conn, byte[] toid)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry), OracleTraceClassName.UDTObjectType,
                    OracleTraceFuncName.GetSQLNameFromTOID, UDTNamedType.ConvertTOIDToString(toid));
      }
      OracleDataReader retDataReader = null;
      OracleCommand retCmd = null;
      UDTSQLName retVal = null;

      retCmd = new OracleCommand(SQL_GetSQLNameFromAllTypeDictByTOID, conn);
      // Positional binding: the single parameter fills :1 in SQL_GetSQLNameFromAllTypeDictByTOID.
      retCmd.BindByName = false;
      retCmd.Parameters.Add("TOID", OracleDbType.Raw, toid, ParameterDirection.Input);
      try
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
            OracleTraceFuncName.GetSQLNameFromTOID, "Getting Type name using TOID={0}", UDTNamedType.ConvertTOIDToString(toid));
        }

        retDataReader = retCmd.ExecuteReader();
        string schemaName = string.Empty;
        string typeName = string.Empty;
        // Only the first row is read; the TOID is expected to identify one type.
        if (retDataReader.Read())
        {
          if (!retDataReader.IsDBNull(0))
            schemaName = retDataReader.GetString(0);
          typeName = retDataReader.GetString(1);
        }
        retVal = new UDTSQLName(schemaName, typeName);
        return retVal;
      }
      finally
      {
        // The reader is null if ExecuteReader threw, so it is disposed only when it was created;
        // the command is always disposed.
        if (retDataReader != null)
        {
          retDataReader.Dispose();
        }
        retCmd.Dispose();
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit), OracleTraceClassName.UDTObjectType,
                      OracleTraceFuncName.GetSQLNameFromTOID, "UDT Type name info for {0} TOID is {1}",
                      UDTNamedType.ConvertTOIDToString(toid), retVal != null ? retVal.FullTypeName : String.Empty);
        }
      }
    }


    /// <summary>
    /// Number of flattened attributes from the TDS header; -1 until a header is read. ParseTDS uses
    /// it to skip two bytes per attribute before the trailing flag byte.
    /// </summary>
    internal int m_flattenedAttrNum = -1;

    #region Constructors

    /// <summary>
    /// Name-only constructor; no connection, parent or index is recorded.
    /// </summary>
    internal UDTObjectType(string schemaName, string typeName) : base(schemaName, typeName, UDTDbType.Object)
    {
    }

    /// <summary>
    /// Private constructor used by Create and CreatedFromTDS for types reached through a parent at
    /// position idx.
    /// </summary>
    private UDTObjectType(OracleConnection conn, UDTNamedType parent, int idx) : base(conn, parent, idx, UDTDbType.Object)
    {
    }
    #endregion Constructors

    #region Properties

    /// <summary>
    /// Requires m_attributeTypes to be parsed; the count includes only direct attributes, not
    /// nested ones.
    /// </summary>
    internal int NumberOfAttributes
    {
      get
      {
        return m_attributeTypes.Length;
      }
    }

    /// <summary>
    /// Memoised: the first call scans the attributes and stops at the first unsupported one,
    /// storing false; if all pass it stores true. Later calls return the stored flag without
    /// rescanning, so it must not be read before the attributes are parsed.
    /// </summary>
    internal override bool IsSupportedAttributeType
    {
      get
      {
        if (m_bCheckSupportedAttribute)
          return m_bIsSupportedAttribute;
        else
        {
          for (int i = 0; i < m_attributeTypes.Length; i++)
          {
            if (!m_attributeTypes[i].IsSupportedAttributeType)
            {
              m_bIsSupportedAttribute = false;
              m_bCheckSupportedAttribute = true;
              return m_bIsSupportedAttribute;
            }
          }
          m_bIsSupportedAttribute = true;
          m_bCheckSupportedAttribute = true;
          return m_bIsSupportedAttribute;
        }
      }
    }

    /// <summary>
    /// Memoised scan that stops at the first attribute which might hold a resource. An object
    /// attribute that is not final could hold any subtype at run time, so it counts as true without
    /// asking it. With zero attributes the stored flag is returned as it was.
    /// </summary>
    internal override bool MightHasResource
    {
      get
      {
        if (m_bCheckResource)
          return m_bHasResource;
        else
        {
          for (int i = 0; i < m_attributeTypes.Length; i++)
          {
            if (m_attributeTypes[i].UDTTypeCode == UDTDbType.Object)
            {
              // Example: attributes [NUMBER, non-final object] set false for the first, then true
              // for the second, and the loop breaks there.
              if(((UDTObjectType)m_attributeTypes[i]).IsFinalType)
                m_bHasResource = m_attributeTypes[i].MightHasResource;
              else
                m_bHasResource = true;
            }
            else
              m_bHasResource = m_attributeTypes[i].MightHasResource;

            if (m_bHasResource)
              break;
          }
        }
        m_bCheckResource = true;
        return m_bHasResource;
      }
    }


    #endregion

    /// <summary>
    /// Parses a TDS image starting at index: header, finality and subtype flags from the trailer,
    /// then the attribute opcodes unless already parsed. It returns the reader positioned for the
    /// caller.
    /// </summary>
    internal UDTTDSReader ParseTDS(OracleConnection conn, byte[] tds, long index)
    {
      // A null or empty image is rejected with an OracleException before any byte is read.
      if (tds == null || tds.Length == 0)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT 
                  | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
                    OracleTraceFuncName.ParseTDS, string.Format("TDS is null or empty.  Error={0}", ((int)ODPMsgId.UDT_TDS_IS_NULL_OR_EMPTY).ToString()));
        throw new OracleException((int)ODPMsgId.UDT_TDS_IS_NULL_OR_EMPTY, OracleTraceClassName.UDTObjectType.ToString(), OracleTraceFuncName.ParseTDS.ToString(),
          OracleStringResourceManager.GetErrorMesg( ODPMsgId.Error, new string[] { string.Format("({0}) null", ((int)ODPMsgId.UDT_TDS_IS_NULL_OR_EMPTY)) }));
      }

      UDTTDSReader tds_reader = new UDTTDSReader(tds, index);

      // The image length is counted from the position after the length field. Example: a length of
      // 120 with RelativeOffset 4 after reading it gives endpos 124, used to skip any bytes left
      // after parsing.
      long endpos = tds_reader.ReadLong() + tds_reader.RelativeOffset;

      // Parse Adt Header
      tds_reader.CheckNextByte(38);
      // The TDS version decides below whether finality and subtype bytes exist.
      m_tdsVersion = tds_reader.ReadByte();
      tds_reader.SkipBytes(2);
      // Stored before the flag checks because the trailer position computed below depends on it.
      m_flattenedAttrNum = tds_reader.ReadUB2();
      // An all-ones byte here sets m_bIsTDSAttr, which IsOpaque and IsXml require.
      if ((tds_reader.ReadByte() & 0xFF) == 0xFF)
        m_bIsTDSAttr = true;
      else
        m_bIsTDSAttr = false;

      // Offset kept before the next marker so the trailer can be found relative to it.
      long pos_flags = tds_reader.RelativeOffset;
      tds_reader.CheckNextByte(41);

      // This header field must be zero; any other value raises UDT_TDS_EXPECTED_ZERO.
      int miscx = tds_reader.ReadUB2();

      if (miscx != 0)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT
                  | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
                    OracleTraceFuncName.ParseTDS, string.Format("Expected value=0, Received={0}, Error={1}", miscx.ToString(), ((int)ODPMsgId.UDT_TDS_EXPECTED_ZERO).ToString()));
        throw new OracleException((int)ODPMsgId.UDT_TDS_EXPECTED_ZERO,
                                  OracleTraceClassName.UDTObjectType.ToString(),OracleTraceFuncName.ParseTDS.ToString(),
          OracleStringResourceManager.GetErrorMesg(ODPMsgId.Error, new string[]{string.Format("({0}) {1}", ((int)ODPMsgId.UDT_TDS_EXPECTED_ZERO), miscx.ToString()) }));
      }

      // Length of the attribute record, used only to locate the trailer.
      long attr_record_len = tds_reader.ReadLong();

      // Start of the attribute opcodes; the reader returns here after reading the trailer.
      long start_pos = tds_reader.RelativeOffset;

      if (m_tdsVersion >= 3)
      {
        // Jumps past the attribute record and then over two bytes per flattened attribute.
        // Example: pos_flags 10, attr_record_len 30 and 3 attributes give SkipTo(42) and 6 skipped
        // bytes, so the flag byte is read at offset 48.
        tds_reader.SkipTo(pos_flags + attr_record_len + 2);
        tds_reader.SkipBytes(2 * m_flattenedAttrNum);
        byte ADT7Flag = tds_reader.ReadByte();
        // Bit 0 clear means final and instantiable; when it is set the type is not final and
        // m_bIsInstantiable is left unchanged.
        if ((m_tdsVersion >= 3) && ((ADT7Flag & 0x1) == 0x0))
        {
          m_bIsFinalType = true;
          m_bIsInstantiable = true;

        }
        else
          m_bIsFinalType = false;

        // A following byte other than 1 marks the type as a subtype.
        if (tds_reader.ReadByte() != 1)
          m_bIsSubType = true;
        else
          m_bIsSubType = false;
      }
      else
      {
        // Versions below 3 carry no trailer, so the type is treated as final, instantiable and not
        // a subtype.
        m_bIsFinalType = true;
        m_bIsInstantiable = true;
        m_bIsSubType = false;
      }

      // If attributes were already parsed, the opcode section is skipped as a whole so it is not
      // parsed twice.
      if (m_attributeTypes != null)
      {
        tds_reader.SkipTo(endpos);
      }
      else
      {
        // The trailer read moved the reader forward, so it rewinds to the first attribute opcode
        // before parsing.
        tds_reader.SkipTo(start_pos);

        ParseTypeInfo(conn, (int)index, tds_reader);

        // When the end marker was met while parsing, the reader jumps to endpos past any remaining
        // bytes.
        if (m_endOfAdt)
        {
          tds_reader.SkipTo(endpos);
        }
      }

      // Returned so a caller parsing a larger image can go on from the current offset.
      return tds_reader;
    }

    /// <summary>
    /// Fills metadata from an executed type-shape command in a fixed order: common metadata, TDS
    /// image, supertype, attribute cursor, subtype cursor, and last ParseTDS. Each cursor and LOB
    /// parameter value is set to null in a finally, so the command holds no reference to them
    /// afterwards.
    /// </summary>
    protected override void GetMetaData(OracleConnection conn, OracleCommand getTypeCmd)
    {
      // Stays null when the BLOB parameter is missing or holds a database null.
      byte[] tdsImage = null;

      // Get metadata of this type
      GetCommonMetaData(conn, getTypeCmd);

      OracleBlob tdsLob = null;

      // Retrieve TDS
      if(getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].OracleDbType == OracleDbType.LongRaw)
      {
        // Servers returning LONG RAW give the image as an OracleBinary; otherwise it comes as a
        // BLOB.
        tdsImage = ((OracleBinary)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Value).Value;
      }
      else
      {
        try
        {
          // The as cast leaves tdsLob null for any other value type, and then tdsImage is not set.
          tdsLob = getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Value as OracleBlob;
          if (tdsLob != null)
          {
            if (!tdsLob.IsNull)
            {
              tdsImage = tdsLob.Value;
            }
          }
        }
        finally
        {
          getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TDS].Value = null;
          if (tdsLob != null && !tdsLob.IsNull)
          {
            tdsLob.Dispose();
          }
        }
      }
      // Retrieve super type name
      if ((getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPENAME].Value != System.DBNull.Value) &&
          (getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPENAME].Value != null))
      {
        // Owner and name are taken only when the supertype name is neither DBNull nor null; the
        // owner value is cast to string directly.
        string superTypeSchema = (string)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPEOWNER].Value;
        string superTypeName = (string)getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUPERTYPENAME].Value;
        m_superTypeName = new UDTSQLName(superTypeSchema, superTypeName);
      }

      // Retrieve attributes
      OracleRefCursor attributesRefCursor = null; ;
      // Declared outside the try so finally can dispose whatever was opened.
      OracleDataReader attributes = null;

      try
      {
        attributesRefCursor = getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD].Value as OracleRefCursor;
        if ((attributesRefCursor != null) && (!attributesRefCursor.IsNull))
        {
          // Column layout used below: 1 attribute name, 3 type name, 4 owner, 5 prefix to the type
          // name, 6 TOID.
          attributes = attributesRefCursor.GetDataReader(false);

          List<string> attributesName = new List<string>();
          List<UDTSQLName> attributeTypeNames = new List<UDTSQLName>();
          List<byte[]> attributeTypeTOIDs = new List<byte[]>();

          while (attributes.Read())
          {
            attributesName.Add(attributes.GetString(1));
            byte[] attrTOID = null;
            string attrSchema = String.Empty;
            // A NULL owner leaves the schema empty.
            if (!attributes.IsDBNull(4))
              attrSchema += attributes.GetString(4);
            string attrTypeName = String.Empty;
            // When column 5 is set it is prepended with a dot. Example: column 5 "PKG" and column
            // 3 "T_REC" give "PKG.T_REC".
            if (!attributes.IsDBNull(5))
              attrTypeName += attributes.GetString(5) + ".";
            attrTypeName += attributes.GetString(3);
            attributeTypeNames.Add(new UDTSQLName(attrSchema, attrTypeName));

            // TOID bytes are kept in the same order as the names so index i refers to the same
            // attribute.
            attrTOID = attributes.GetOracleBinary(6).Value;

            attributeTypeTOIDs.Add(attrTOID);
          }

          // The arrays are replaced only when the cursor is present and not null; otherwise
          // earlier values stay in place.
          m_attributeNames = attributesName.ToArray();
          m_attrNameToIndex = CreateAttrNameMapping(m_attributeNames);
          m_attributeTypeNames = attributeTypeNames.ToArray();
          m_attributeTOIDs = attributeTypeTOIDs.ToArray();
        }
      }
      finally
      {
        getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_TYPEMD].Value = null;
        if ((attributesRefCursor != null) && (!attributesRefCursor.IsNull))
          attributesRefCursor.Dispose();

        if (attributes != null)
          attributes.Dispose();
      }


      // Retrieve subtype if user is in super type
      OracleRefCursor subtypeRefCursor = null;
      // Declared outside the try so the finally can dispose it on every path.
      OracleDataReader subtype = null;
      try
      {
        subtypeRefCursor = getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD].Value as
          OracleRefCursor;

        if ((subtypeRefCursor != null) && (!subtypeRefCursor.IsNull))
        {
          // A new dictionary replaces any earlier one, so subtype objects resolved before are
          // dropped and resolved again on demand.
          m_subTypeNames = new Dictionary<string, UDTObjectType>();

          subtype = subtypeRefCursor.GetDataReader(false);
          // The first row is a status row: column 0 must be 1, otherwise UDT_ATTR_FAILURE is
          // raised. An empty cursor leaves the dictionary empty without error.
          if (subtype != null && subtype.Read())
          {
            if (subtype.GetInt32(0) == 1)
            {
              // Each later row gives owner (column 1) and name (column 2); the object is left null
              // until GetSubType loads it. Dictionary.Add throws if a name appears twice.
              while (subtype.Read())
              {
                string subTypeSchema = subtype.GetString(1);
                string subTypeName = subtype.GetString(2);

                m_subTypeNames.Add((new UDTSQLName(subTypeSchema, subTypeName)).FullTypeName, null);

              }
            }
            else
            {
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT 
                        | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
               OracleTraceFuncName.GetMetaData, string.Format("TypeName={0}, Error={1}", FullTypeName, ((int)ODPMsgId.UDT_ATTR_FAILURE).ToString()));
              throw new OracleException((int)ODPMsgId.UDT_ATTR_FAILURE,OracleTraceClassName.UDTObjectType.ToString(), OracleTraceFuncName.GetMetaData.ToString(),
                OracleStringResourceManager.GetErrorMesg(ODPMsgId.Error, new string[] { string.Format("({0}) '{1}'", ((int)ODPMsgId.UDT_ATTR_FAILURE), FullTypeName)}));
            }
          }
        }
      }
      finally
      {
        getTypeCmd.Parameters[DBMSPICKLER_GETTYPESHAPE_PARAM_SUBTYPEMD].Value = null;
        if ((subtypeRefCursor != null) && (!subtypeRefCursor.IsNull))
          subtypeRefCursor.Dispose();

        if (subtype != null)
          subtype.Dispose();
      }
        // Big-endian 16-bit count from bytes 8 and 9 of the image. Example: 0x00 and 0x05 give 5.
        // ParseTDS reads the header count again itself.
        m_flattenedAttrNum = tdsImage[8] * 256 + tdsImage[9];
      // Parses the whole image from offset 0, which fills m_attributeTypes and the finality flags.
      ParseTDS(conn, tdsImage, 0);
    }

    /// <summary>
    /// Collects attribute types by calling GetAttrType until it returns null. Each call may recurse
    /// into nested object types, reading from the same tdsReader. The result replaces
    /// m_attributeTypes, so the reader must stand at the first attribute opcode when this is
    /// called.
    /// </summary>
    internal override void ParseTypeInfo(OracleConnection conn, int index, UDTTDSReader tdsReader)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry), OracleTraceClassName.UDTObjectType,
                    OracleTraceFuncName.ParseTypeInfo, FullTypeName);
      }
      try
      {
        // The capacity of 5 only presizes the list; any number of attributes is accepted.
        List<UDTBasedType> attrTypes = new List<UDTBasedType>(5);

        UDTBasedType attrType = null;

        while ((attrType = GetAttrType(conn, tdsReader)) != null)
        {
          if (ProviderConfig.m_bTraceLevelPrivate)
          {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
              OracleTraceFuncName.ParseTypeInfo, string.Format("Get attribute type for {0} type : Attr TypeName={1}, Attr TypeCode={2}",
                  FullTypeName, attrType.FullTypeName, attrType.UDTTypeCode.ToString()));
          }
          attrTypes.Add(attrType);
        }

        // m_endOfAdt will be set by GetAttrType() when it
        // reaches an TDS_ENDOFADT opcode. Note that this might be set to
        // true on different level of recursive calls to ParseTypeInfo()
        // when calling GetAttrType()

        if (m_parseOpcode == 42)
        {
          // When the last opcode seen is 42, this level also records m_endOfAdt, which ParseTDS
          // uses to jump to the end of the image.
          m_endOfAdt = true;
        }

        m_attributeTypes = attrTypes.ToArray();
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit), OracleTraceClassName.UDTObjectType,
                      OracleTraceFuncName.ParseTypeInfo, FullTypeName);
        }
      }

    }


    /// <summary>
    /// Reads name (column 1), type name (column 2) and owner (column 3) of each row. It returns
    /// true once any row is read. The three arrays are overwritten on every call, even with empty
    /// arrays for a null or empty reader, so the last query tried decides their contents.
    /// </summary>
    private bool GetAttrNamesAndTypeNames(OracleDataReader attributes)
    {
      bool retVal = false;

      List<string> attrNames = new List<string>();
      List<UDTSQLName> attrTypeNames = new List<UDTSQLName>();
      string schema = String.Empty;
      string typeName = string.Empty;

      if (attributes != null)
      {
        while (attributes.Read())
        {
          attrNames.Add(attributes.GetString(1));
          typeName = attributes.GetString(2);
          if (!attributes.IsDBNull(3))
            schema = attributes.GetString(3);
          attrTypeNames.Add(new UDTSQLName(schema, typeName));

          retVal = true;
        }
      }
      m_attributeNames = attrNames.ToArray();
      m_attrNameToIndex = CreateAttrNameMapping(m_attributeNames);
      m_attributeTypeNames = attrTypeNames.ToArray();

      return retVal;
    }

    /// <summary>
    /// Searches the dictionary by name through a chain of queries and stops at the first that
    /// returns rows. From CURRENT_USER the order is OTHER_USER_CURRENT_SYNONYM,
    /// CURRENT_USER_CURRENT_SYNONYM, CURRENT_USER_PUBLIC_SYNONYM, OTHER_USER_ALL_SYNONYM,
    /// OTHER_USER_PUBLIC_SYNONYM. From OTHER_USER it is OTHER_USER_ALL_SYNONYM,
    /// OTHER_USER_PUBLIC_SYNONYM. An exception is traced and ends the search with false.
    /// </summary>
    private bool GetAttrNamesAndTypeNamesUsingSQLName(OracleConnection conn)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry), OracleTraceClassName.UDTObjectType,
                    OracleTraceFuncName.GetAttrNamesAndTypeNamesUsingSQLName, "{0} Object in {1} schema", FullTypeName, conn.m_oracleConnectionImpl.ConnectedUserName);
      }
      OracleDataReader attributes = null;
      OracleCommand cmd = null;

      UDTSQLState state = UDTSQLState.BREAK;

      bool retVal = false;

      try
      {
        // The starting state depends on whether the type's owner is the connected user.
        if (IsSameOwner(conn))
          state = UDTSQLState.CURRENT_USER;
        else
          state = UDTSQLState.OTHER_USER;

        // Each iteration runs one query, sets the next state and disposes its reader and command
        // before the loop tests for BREAK.
        do
        {
          try
          {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
                OracleTraceFuncName.GetAttrNamesAndTypeNamesUsingSQLName, "Getting Attributes info for {0} type in {1} schema in state={2}",
                FullTypeName, conn.m_oracleConnectionImpl.ConnectedUserName, state.ToString());
            }

            switch (state)
            {
              case UDTSQLState.CURRENT_USER:
                cmd = new OracleCommand(SQL_GetAttrFromCurrentUser, conn);
                cmd.BindByName = false;
                // Positional binding: the only value fills :1 (the TYPE_NAME filter).
                cmd.Parameters.Add("TYPENAME", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                attributes = cmd.ExecuteReader();
                retVal = GetAttrNamesAndTypeNames(attributes);
                state = UDTSQLState.OTHER_USER_CURRENT_SYNONYM;
                break;
              case UDTSQLState.CURRENT_USER_CURRENT_SYNONYM:
                cmd = new OracleCommand(SQL_GetAttrFromCurrentUserAndCurrentSynonym, conn);
                cmd.BindByName = false;
                // Both parameters carry the same name: :1 starts the synonym walk and :2 lets the
                // type's own name match too.
                cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                cmd.Parameters.Add("TYPENAME2", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                attributes = cmd.ExecuteReader();
                retVal = GetAttrNamesAndTypeNames(attributes);
                state = UDTSQLState.CURRENT_USER_PUBLIC_SYNONYM;
                break;
              case UDTSQLState.CURRENT_USER_PUBLIC_SYNONYM:
                cmd = new OracleCommand(SQL_GetAttrFromCurrentUserAndPublicSynonym, conn);
                cmd.BindByName = false;
                cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                cmd.Parameters.Add("TYPENAME2", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                attributes = cmd.ExecuteReader();
                retVal = GetAttrNamesAndTypeNames(attributes);
                state = UDTSQLState.OTHER_USER_ALL_SYNONYM;
                break;
              case UDTSQLState.OTHER_USER_CURRENT_SYNONYM:
                cmd = new OracleCommand(SQL_GetAttrFromOtherUserAndCurrentSynonym, conn);
                cmd.BindByName = false;
                cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                // Positional binding needs the Add order :1 name, :2 ref cursor, :3 name, matching
                // the PL/SQL block, so the cursor sits at index 1.
                cmd.Parameters.Add("AttributeRefCursor", OracleDbType.RefCursor, ParameterDirection.Output);
                cmd.Parameters.Add("TYPENAME2", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                cmd.ExecuteNonQuery();
                {
                  OracleRefCursor attrRefCursor;
                  // The ref cursor is disposed right after its rows are read; the reader it
                  // produced is disposed in the finally below.
                  attrRefCursor = cmd.Parameters[1].Value as OracleRefCursor;
                  if ((attrRefCursor != null) && (!attrRefCursor.IsNull))
                  {
                    try
                    {
                      attributes = attrRefCursor.GetDataReader(false);
                      retVal = GetAttrNamesAndTypeNames(attributes);
                    }
                    finally
                    {
                      attrRefCursor.Dispose();
                    }
                  }
                }
                // When this synonym lookup finds nothing, the search goes on with the current
                // user's private synonyms.
                state = UDTSQLState.CURRENT_USER_CURRENT_SYNONYM;
                break;
              case UDTSQLState.OTHER_USER:
                cmd = new OracleCommand(SQL_GetAttrFromOtherUser, conn);
                cmd.BindByName = false;
                // Owner goes to :1 and name to :2, in that order.
                cmd.Parameters.Add("OWNERNAME", OracleDbType.Varchar2, this.OwnerName, ParameterDirection.Input);
                cmd.Parameters.Add("TYPENAME", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                attributes = cmd.ExecuteReader();
                retVal = GetAttrNamesAndTypeNames(attributes);
                state = UDTSQLState.OTHER_USER_ALL_SYNONYM;
                break;
              case UDTSQLState.OTHER_USER_ALL_SYNONYM:
                cmd = new OracleCommand(SQL_GetAttrFromOtherUserAndAllSynonym, conn);
                cmd.BindByName = false;
                cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                cmd.Parameters.Add("TYPENAME2", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                attributes = cmd.ExecuteReader();
                retVal = GetAttrNamesAndTypeNames(attributes);
                state = UDTSQLState.OTHER_USER_PUBLIC_SYNONYM;
                break;
              // Last state of both chains; it moves to BREAK whatever the result.
              case UDTSQLState.OTHER_USER_PUBLIC_SYNONYM:
                cmd = new OracleCommand(SQL_GetAttrFromOtherUserAndPublicSynonym, conn);
                cmd.BindByName = false;
                cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, this.TypeName, ParameterDirection.Input);
                // Only two parameters: the block uses :1 for the synonym name and :2 for the
                // cursor.
                cmd.Parameters.Add("AttributeRefCursor", OracleDbType.RefCursor, ParameterDirection.Output);
                cmd.ExecuteNonQuery();
                {
                  OracleRefCursor attrRefCursor;
                  attrRefCursor = cmd.Parameters[1].Value as OracleRefCursor;
                  if ((attrRefCursor != null) && (!attrRefCursor.IsNull))
                  {
                    try
                    {
                      attributes = attrRefCursor.GetDataReader(false);
                      retVal = GetAttrNamesAndTypeNames(attributes);
                    }
                    finally
                    {
                      attrRefCursor.Dispose();
                    }
                  }
                }
                state = UDTSQLState.BREAK;
                break;
            }

            // Any returned rows end the search, whatever state was scheduled next.
            if (retVal)
              state = UDTSQLState.BREAK;
          }
          finally
          {
            // Reset to null so the next iteration's finally does not dispose the same objects
            // again.
            if (attributes != null)
            {
              attributes.Dispose();
              attributes = null;
            }

            if (cmd != null)
            {
              cmd.Dispose();
              cmd = null;
            }
          }
        } while (state != UDTSQLState.BREAK);

        return retVal;
      }
      catch (System.Exception e)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT 
                  | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
          OracleTraceFuncName.GetAttrNamesAndTypeNamesUsingSQLName, string.Format("TypeName={0}, State={1}, Error={2}, Exception={3}, StackTrace={4}",
          FullTypeName, state.ToString(), ((int)ODPMsgId.UDT_ATTR_FAILURE).ToString(), e.Message, e.StackTrace));
        // Errors are swallowed here so GetAttrNamesAndTypeNames(conn) can report a single failure
        // when all lookups give nothing.
        return retVal;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit), OracleTraceClassName.UDTObjectType,
                      OracleTraceFuncName.GetAttrNamesAndTypeNamesUsingSQLName, "{0} Object in {1} schema: Success={2}",
                      FullTypeName, conn.m_oracleConnectionImpl.ConnectedUserName, retVal.ToString());
        }
      }

    }

    /// <summary>
    /// Looks up attribute names by TOID, first among the current user's types when the owner
    /// matches, then among all visible types, stopping at the first query with rows. Unlike the
    /// name search, any exception is rethrown as UDT_ATTR_FAILURE with the cause as inner
    /// exception.
    /// </summary>
    private bool GetAttrNamesAndTypeNamesUsingTOID(OracleConnection conn, byte[] toid)
    {
      OracleDataReader attributes = null;
      OracleCommand cmd = null;

      UDTSQLState state = UDTSQLState.BREAK;

      bool retVal = false;

      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry), OracleTraceClassName.UDTObjectType,
                    OracleTraceFuncName.GetAttrNamesAndTypeNamesUsingTOID, "{0} Object in {1} schema", FullTypeName, conn.m_oracleConnectionImpl.ConnectedUserName);
      }
      try
      {
        if (IsSameOwner(conn))
          state = UDTSQLState.CURRENT_USER;
        else
          state = UDTSQLState.OTHER_USER;

        do
        {
          try
          {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
                OracleTraceFuncName.GetAttrNamesAndTypeNamesUsingTOID, "Getting Attributes info for {0} TOID in {1} schema in state={2}",
                UDTNamedType.ConvertTOIDToString(toid), conn.m_oracleConnectionImpl.ConnectedUserName, state.ToString());
            }

            switch (state)
            {
              // Without rows the search moves on to the all-users query; with rows the check below
              // ends it.
              case UDTSQLState.CURRENT_USER:
                cmd = new OracleCommand(SQL_GetAttrFromCurrentUserByTOID, conn);
                cmd.BindByName = false;
                cmd.Parameters.Add("TOID", OracleDbType.Raw, toid, ParameterDirection.Input);
                attributes = cmd.ExecuteReader();
                retVal = GetAttrNamesAndTypeNames(attributes);
                state = UDTSQLState.OTHER_USER;
                break;
              case UDTSQLState.OTHER_USER:
                cmd = new OracleCommand(SQL_GetAttrFromAllUserByTOID, conn);
                cmd.BindByName = false;
                cmd.Parameters.Add("TOID", OracleDbType.Raw, toid, ParameterDirection.Input);
                attributes = cmd.ExecuteReader();
                retVal = GetAttrNamesAndTypeNames(attributes);
                // All-users is the last step either way.
                state = UDTSQLState.BREAK;
                break;
            }

            if (retVal)
              state = UDTSQLState.BREAK;
          }
          finally
          {
            if (attributes != null)
            {
              attributes.Dispose();
              attributes = null;
            }

            if (cmd != null)
            {
              cmd.Dispose();
              cmd = null;
            }
          }
        } while (state != UDTSQLState.BREAK);
      }
      catch (System.Exception e)
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT 
                  | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
          OracleTraceFuncName.GetAttrNamesAndTypeNamesUsingTOID, string.Format("TypeName={0}, State={1}, Error={2}",
          FullTypeName, state.ToString(), ((int)ODPMsgId.UDT_ATTR_FAILURE).ToString()));
        throw new OracleException((int)ODPMsgId.UDT_ATTR_FAILURE, OracleTraceClassName.UDTObjectType.ToString(), OracleTraceFuncName.GetAttrNamesAndTypeNamesUsingTOID.ToString(),
          OracleStringResourceManager.GetErrorMesg(ODPMsgId.Error, new string[] { string.Format("({0}) '{1}'", ((int)ODPMsgId.UDT_ATTR_FAILURE), FullTypeName) }), e);
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit), OracleTraceClassName.UDTObjectType,
                      OracleTraceFuncName.GetAttrNamesAndTypeNamesUsingTOID, "{0} Object in {1} schema", FullTypeName, conn.m_oracleConnectionImpl.ConnectedUserName);
        }
      }
      // False means neither query returned rows, which lets the caller try the name search.
      return retVal;

    }

    /// <summary>
    /// Fills attribute names and type names once, under m_metaDataLock. The TOID search is tried
    /// first when m_toid is known. The name search runs only when the TOID queries returned no
    /// rows, because TOID errors propagate as exceptions. If both find nothing,
    /// InvalidOperationException is thrown.
    /// </summary>
    internal void GetAttrNamesAndTypeNames(OracleConnection conn)
    {
      if ((m_attributeNames == null) || (m_attributeTypeNames == null))
      {
        if ((m_attributeNames == null) || (m_attributeTypeNames == null))
        {
          lock (m_metaDataLock)
          {
            bool success = false;
            if (m_toid != null)
            {
              success = GetAttrNamesAndTypeNamesUsingTOID(conn, m_toid);
            }

            if (!success)
            {
              success = GetAttrNamesAndTypeNamesUsingSQLName(conn);
            }
	    
            if (!success)
            {
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT 
                        | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
                OracleTraceFuncName.GetAttrNamesAndTypeNames, string.Format("TypeName={0}, Error={1}",
                FullTypeName, ((int)ODPMsgId.UDT_ATTR_FAILURE).ToString()));
              throw new InvalidOperationException(
                      OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, new string[] { FullTypeName }));
            }
          }
        }
      }
    }

    /// <summary>
    /// Queries the dictionary once for the names of types declaring this one as supertype, only for
    /// non-final types. Names already present, including those from GetMetaData and resolved
    /// objects, are kept because only missing keys are added.
    /// </summary>
    internal void GetSubTypeNames(OracleConnection conn)
    {
      if ((!m_bIsFinalType) && (!m_bGetSubTypeNames))
      {
        lock (m_metaDataLock)
        {
          if (!m_bGetSubTypeNames)
          {
            // GetMetaData may already have created and filled the dictionary from its subtype
            // cursor.
            if (m_subTypeNames == null)
              m_subTypeNames = new Dictionary<string, UDTObjectType>();
   
            OracleDataReader retDataReader = null;
            OracleCommand retCmd = null;
            // Get sub type names
            retCmd = new OracleCommand(SQL_GetSubTypesFromAllTypeDict, conn);
            retCmd.BindByName = false;
            // Positional binding: name to :1 and owner to :2, matching the order in
            // SQL_GetSubTypesFromAllTypeDict.
            retCmd.Parameters.Add("TYPE_NAME", OracleDbType.Varchar2, m_sqlName.TypeName, ParameterDirection.Input);
            retCmd.Parameters.Add("OWNER_NAME", OracleDbType.Varchar2, m_sqlName.SchemaName, ParameterDirection.Input);
            try
            {
              if (ProviderConfig.m_bTraceLevelPrivate)
              {
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
                  OracleTraceFuncName.GetSubTypeNames, "Getting sub type names info for {0}", FullTypeName);
              }

              retDataReader = retCmd.ExecuteReader();
              string subTypeSchema = string.Empty;
              string subTypeName = string.Empty;
              string subFullTypeName = String.Empty;
              while (retDataReader.Read())
              {
                if (!retDataReader.IsDBNull(0))
                  subTypeSchema = retDataReader.GetString(0);
                subTypeName = retDataReader.GetString(1);
                subFullTypeName = UDTSQLName.GetFullTypeName(subTypeSchema, subTypeName);
                // Keys are built with UDTSQLName.GetFullTypeName so they match the FullTypeName
                // strings that IsSubType and GetSubType look up.
                if(!m_subTypeNames.ContainsKey(subFullTypeName))
                  m_subTypeNames.Add(subFullTypeName, null);
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                  Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
                    OracleTraceFuncName.GetSubTypeNames, "Sub type name of {0} is {1}",
                    FullTypeName, subFullTypeName);
                }
              }
              // Set only after every row is read; an exception leaves it false so a later call
              // queries again.
              m_bGetSubTypeNames = true;
            }
            finally
            {
              if (retDataReader != null)
              {
                retDataReader.Dispose();
              }
              retCmd.Dispose();
            }
          }
        }
      }
    }

    internal bool IsSubType(OracleConnection conn, string fullTypeName)
    {
      // Populate subType names for this object, if necessary
      GetSubTypeNames(conn);

      // Exact key match on the full type name against the names collected so far.
      return m_subTypeNames.ContainsKey(fullTypeName);
    }

    internal bool IsSubType(OracleConnection conn, IOracleCustomType customObj)
    {
      // Populate subType names for this object, if necessary
      GetSubTypeNames(conn);

      // Maps the CLR class's full name to a UDT name for this data source, then tests it as a key.
      string names = OracleUdt.GetUdtName(customObj.GetType().FullName, conn.DataSource);
      return m_subTypeNames.ContainsKey(names);
    }

    /// <summary>
    /// Resolves a TOID to a subtype name through the connection's cache once per TOID string and
    /// keeps the result, which may be null. Both the dictionary creation and the insertion recheck
    /// inside m_metaDataLock so concurrent callers add each key only once.
    /// </summary>
    internal UDTSQLName GetSubTypeName(OracleConnection conn, byte[] toid)
    {
      UDTSQLName subTypeName = null;

      if (m_subTypeTOIDs == null)
      {
        lock (m_metaDataLock)
        {
          if (m_subTypeTOIDs == null)
          {
            m_subTypeTOIDs = new Dictionary<string, UDTSQLName>();
          }
        }
      }

      // The TOID's string form is the dictionary key; GetSubType compares the same form.
      string toidStr = UDTNamedType.ConvertTOIDToString(toid);
      if (!m_subTypeTOIDs.ContainsKey(toidStr))
      {
        lock (m_metaDataLock)
        {
          if (!m_subTypeTOIDs.ContainsKey(toidStr))
          {
            subTypeName = conn.GetUDTSQLNameFromCache(toid);
            m_subTypeTOIDs.Add(toidStr, subTypeName);
          }
        }
      }

      // Read outside the lock; the key is present because it was added above or on an earlier
      // call.
      return m_subTypeTOIDs[toidStr];
    }

    /// <summary>
    /// Returns this type when the TOID is its own, otherwise the subtype named by the TOID.
    /// Metadata is loaded first because m_toid is compared.
    /// </summary>
    internal UDTObjectType GetSubType(OracleConnection conn, byte[] toid)
    {
      if (!HasMetaData)
        conn.GetUDTTypeMetaData(this);

      string thisToid = UDTNamedType.ConvertTOIDToString(this.m_toid);
      string toidStr = UDTNamedType.ConvertTOIDToString(toid);

      // Case-insensitive comparison, so hex digits in either case match.
      if (String.Compare(thisToid, toidStr, true) == 0)
      {
        return this;
      }

      UDTSQLName subTypeName = GetSubTypeName(conn, toid);

      return GetSubType(conn, subTypeName);
    }

    /// <summary>
    /// Returns the cached object for a subtype name, loading it from the connection's cache when
    /// the slot is missing or null. Any name is accepted and added, even one GetSubTypeNames never
    /// listed.
    /// </summary>
    internal UDTObjectType GetSubType(OracleConnection conn, UDTSQLName subTypeName)
    {
      UDTObjectType retVal = null;

      if (m_subTypeNames == null)
      {
        lock (m_metaDataLock)
        {
          if (m_subTypeNames == null)
          {
            m_subTypeNames = new Dictionary<string, UDTObjectType>();
          }
        }
      }

      string name = subTypeName.FullTypeName;
      // Checked again under the lock so only one caller loads the type; the others find the stored
      // value.
      if ((!m_subTypeNames.ContainsKey(name)) || (m_subTypeNames[name] == null))
      {
        lock (m_metaDataLock)
        {
          if ((!m_subTypeNames.ContainsKey(name)) || (m_subTypeNames[name] == null))
          {
            // The cast requires the cached type for this name to be an object type.
            retVal = (UDTObjectType)conn.GetUDTTypeFromCache(subTypeName.SchemaName, subTypeName.TypeName);
            if (!m_subTypeNames.ContainsKey(name))
              m_subTypeNames.Add(name, retVal);
            else
              m_subTypeNames[name] = retVal;
          }
        }
      }

      return m_subTypeNames[name];
    }
    /// <summary>
    /// Converts a custom .NET object into a subtype descriptor: CLR name to UDT name, UDT name
    /// split into schema and type, then the name-based GetSubType.
    /// </summary>
    internal UDTObjectType GetSubType(OracleConnection conn, IOracleCustomType customObj)
    {
      string schemaName, typeName;

      string names = OracleUdt.GetUdtName(customObj.GetType().FullName, conn.DataSource);
      UDTSQLName.GetSQLName(conn, names, out schemaName, out typeName, false);

      return GetSubType(conn, new UDTSQLName(schemaName, typeName));
    }

    /// <summary>
    /// Maps each attribute name to its position; an empty array gives null, not an empty map.
    /// </summary>
    internal AttrIndexByName CreateAttrNameMapping(string[] attrNames)
    {
      if (attrNames.Length <= 0)
        return null;
      AttrIndexByName retVal = new AttrIndexByName();

      for (int i = 0; i < attrNames.Length; i++)
      {
        retVal.Add(attrNames[i], i);
      }

      return retVal;

    }

    /// <summary>
    /// An index at or past the end yields null; negative indexes are not handled here, so
    /// DescribeCustomType rejects them before calling.
    /// </summary>
    internal UDTBasedType GetAttributeType(OracleConnection conn, int attrIndex)
    {
      if (m_attributeTypes.Length <= attrIndex)
        return null;
      return m_attributeTypes[attrIndex];
    }

    /// <summary>
    /// Loads attribute names on first use; returns -1 for an unknown name.
    /// </summary>
    internal int GetAttributeIndex(OracleConnection conn, string attrName)
    {
      if (m_attrNameToIndex == null)
        GetAttrNamesAndTypeNames(conn);
      if (m_attrNameToIndex.ContainsKey(attrName))
        return m_attrNameToIndex[attrName];
      else
        return -1;
    }

    /// <summary>
    /// Versions above 1 must be written into the pickle prefix.
    /// </summary>
    bool HasVersion()
    {
      return m_version > 1;
    }

    /// <summary>
    /// A prefix is written whenever a version or a TOID has to go into the image.
    /// </summary>
    bool ShouldHavePrefix()
    {
      return HasVersion() || NeedsToid();
    }

    /// <summary>
    /// Example: a final, non-subtype type with version 1 needs no TOID and no prefix, so
    /// Pickle81Prefix writes nothing.
    /// </summary>
    bool NeedsToid()
    {
      return m_bIsSubType || (!m_bIsFinalType) || HasVersion();
    }

    #region UDT API For PL/SQL Unmanaged Driver and .NET Client

    /// <summary>
    /// Binds a custom .NET class to this type. One instance from the factory supplies the CLR type.
    /// Each public instance field or property with OracleObjectMappingAttribute is matched to an
    /// attribute by index or by name, and that attribute type's CustomTypeCode is set. Any bad
    /// mapping throws InvalidOperationException. The class's static null value is then stored.
    /// </summary>
    protected override void DescribeCustomType(object customTypeFactory, OracleConnection conn)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry),
                    OracleTraceClassName.UDTObjectType, OracleTraceFuncName.DescribeCustomType,
                    this.FullTypeName);
      }
      try
      {
        try
        {
          // Any factory failure is wrapped as UDT_ER_UNSUPPORTED with the original exception
          // inside.
          m_customType = (((IOracleCustomTypeFactory)customTypeFactory).CreateObject()).GetType();
        }
        catch (System.Exception e)
        {
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT 
                    | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
            OracleTraceFuncName.DescribeCustomType, string.Format("TypeName={0}, Error={1}",
            FullTypeName, ((int)ODPMsgId.UDT_ER_UNSUPPORTED).ToString()));
          throw new InvalidOperationException(
                  OracleStringResourceManager.GetErrorMesg((int)ODPMsgId.UDT_ER_UNSUPPORTED,
                    new string[] { ("'" + this.FullTypeName + "'") }), e);
        }

        // Only public instance members are scanned; non-public or static members with the mapping
        // attribute are ignored.
        MemberInfo[] customTypeMembers = m_customType.GetMembers(BindingFlags.Public | BindingFlags.Instance);

        for (int i = 0; i < customTypeMembers.Length; i++)
        {
          if ((customTypeMembers[i].MemberType == MemberTypes.Field) ||
            (customTypeMembers[i].MemberType == MemberTypes.Property))
          {
            // Inherited attributes count; only the first attribute found on a member is used.
            object[] attributes = customTypeMembers[i].GetCustomAttributes(
                                        typeof(OracleObjectMappingAttribute), true);
            if (attributes.Length > 0)
            {
              int attrIndex;
              string attrName = string.Empty;

              attrIndex = ((OracleObjectMappingAttribute)attributes[0]).m_attrIndex;

              // An index of -1 means the mapping is by name, looked up through GetAttributeIndex.
              if (attrIndex == -1)
              {
                attrName = ((OracleObjectMappingAttribute)attributes[0]).m_attrName;

                // An empty or missing name is rejected before any lookup.
                if ((attrName == null) || (attrName == ""))
                {
                  throw new InvalidOperationException(
                    OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE, new string[] { m_customType.FullName + "::" + customTypeMembers[i].Name + "::OracleObjectMappingAttribute", attrName }));
                }

                // Check is parameter name
                // If Not throw exception
                int index = GetAttributeIndex(conn, attrName);
                if (index >= 0)
                  attrIndex = index;
                else
                {
                  throw new InvalidOperationException(
                    OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE, new string[] { m_customType.FullName + "::" + customTypeMembers[i].Name + "::OracleObjectMappingAttribute", attrName }));
                }
              }
              else if ((attrIndex < 0) ||
                  (attrIndex >= this.NumberOfAttributes))
              {
                throw new InvalidOperationException(
                  OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE, new string[] { m_customType.FullName + "::" + customTypeMembers[i].Name + "::OracleObjectMappingAttribute", attrIndex.ToString() }));
              }

              UDTBasedType attrType = GetAttributeType(conn, attrIndex);

              // Nested UDT attributes other than XML are marked Udt; XML attributes fall to the
              // else branch and are mapped by the member's CLR type.
              if (attrType.IsUDTType && (!attrType.IsXmlType))
              {
                attrType.CustomTypeCode = CustomTypeCode.Udt;
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                  Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                    OracleTraceClassName.UDTObjectType, OracleTraceFuncName.DescribeCustomType, "Attribute[{0}] or Attribute[{1}] of {2} type is UDT type",
                    attrIndex.ToString(), attrName, FullTypeName);
                }
              }
              else
              {
                Type cusTypePropType;

                if (customTypeMembers[i].MemberType == MemberTypes.Field)
                  cusTypePropType = ((FieldInfo)customTypeMembers[i]).FieldType;
                else
                  cusTypePropType = ((PropertyInfo)customTypeMembers[i]).PropertyType;

                // If cusTypePropType is of primitive type 
                if (s_mapTypeNameToCustTypeCode.ContainsKey(cusTypePropType.ToString()))
                {
                  // The lookup key is the CLR type's full name, such as "System.Int32"; when it is
                  // absent, CustomTypeCode is left unchanged.
                  attrType.CustomTypeCode = (CustomTypeCode)s_mapTypeNameToCustTypeCode[cusTypePropType.ToString()];
                  if (ProviderConfig.m_bTraceLevelPrivate)
                  {
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                      OracleTraceClassName.UDTObjectType, OracleTraceFuncName.DescribeCustomType, "Attribute[{0}] or Attriute[{1}] of {2} type is mapped to {3}",
                      attrIndex.ToString(), attrName, FullTypeName, attrType.CustomTypeCode.ToString());
                  }
                }
                // Else let it remain as Invalid type
              }
            }
          }
        }

        // Type.GetProperty does not return static properties declared on base classes unless
        // FlattenHierarchy is given, so the loop below checks each base type, stopping at
        // System.Object.
        PropertyInfo nullPropInfo = m_customType.GetProperty(UDTNamedType.NullPropertyName);
        if (nullPropInfo == null)
        {
          Type customType = m_customType;
          do
          {
            customType = customType.BaseType;
            if (customType != null)
            {
              if (customType.FullName != "System.Object")
                nullPropInfo = customType.GetProperty(UDTNamedType.NullPropertyName);
            }
          }
          while ((nullPropInfo == null) && (customType != null));
        }

        // The value is read with a null target, so the property must be static; the result is kept
        // as the class's null instance.
        if (nullPropInfo != null)
          m_customTypeNullProperty = nullPropInfo.GetValue(null, null);
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit),
                      OracleTraceClassName.UDTObjectType, OracleTraceFuncName.DescribeCustomType,
                      this.FullTypeName);
        }
      }
    }

    /// <summary>
    /// Returns the type actually stored in an image, which may be a subtype. If the format flags
    /// announce a prefix, it reads the prefix, resolves a TOID to a subtype, and leaves the reader
    /// at the prefix end. Without a prefix this type is returned.
    /// </summary>
    internal UDTObjectType GetRealInstType(OracleConnection conn, UDTPickleContextReader udtImageReader,
                                            byte flags)
    {
      UDTObjectType realType = this;

      if (UDTPickleContextReader.HasPrefix(flags))
      {
        // Prefix end is its length plus the offset after the length field.
        long prefixEnd = udtImageReader.ReadLength() + udtImageReader.AbsoluteOffset;
        byte prefixFlags = udtImageReader.ReadByte();

        // Masking with 12 keeps two bits. Example: prefixFlags 21 gives 21 & 12 = 4 (TOID present)
        // and 21 & 16 = 16 (version present), the same layout Pickle81Prefix writes.
        byte tryFlags = (byte)(prefixFlags & 12);
        bool hasTypeinfoTOID = (tryFlags == 4);
        bool hasTypeinfoTDS = (tryFlags == 8);
        bool hasTypeinfoBOTH = (tryFlags == 12);
        bool hasVersion = ((prefixFlags & 16) != 0);

        if (hasTypeinfoTOID)
        {
          // A TOID is 16 bytes; the subtype's metadata is loaded so its attributes can be read.
          byte[] toid = udtImageReader.ReadBytes(16);
          realType = (UDTObjectType)GetSubType(conn, toid);

          if (!realType.HasMetaData)
            conn.GetUDTTypeMetaData(realType);
        }

        // The version is read only to move past it; its value is not used.
        if (hasVersion)
          udtImageReader.ReadLength();

        // Values 8 and 12 of the masked bits are not handled here and raise
        // UDT_GET_TYPE_REAL_INCONSIS.
        if (hasTypeinfoTDS || hasTypeinfoBOTH)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Error),  OracleTraceClassName.UDTObjectType,
            OracleTraceFuncName.GetRealInstType, string.Format("HasTypeInfoTOBJN ={0}, HasTypeInfoTDS={1}, Error={2}",
            hasTypeinfoTDS.ToString(), hasTypeinfoBOTH.ToString(), ((int)ODPMsgId.UDT_GET_TYPE_REAL_INCONSIS).ToString()));
          throw new OracleException((int)ODPMsgId.UDT_GET_TYPE_REAL_INCONSIS, OracleTraceClassName.UDTObjectType.ToString(), OracleTraceFuncName.GetRealInstType.ToString(),
             OracleStringResourceManager.GetErrorMesg(ODPMsgId.Error, new string[] { string.Format("({0}) '{1}'", ((int)ODPMsgId.UDT_GET_TYPE_REAL_INCONSIS), FullTypeName)}));
        }

        // Any prefix bytes not read above are skipped.
        udtImageReader.SkipTo(prefixEnd);

        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTObjectType,
                    OracleTraceFuncName.GetRealInstType, "Based Type: {0}, Derived Type: {1}", FullTypeName,
                    realType.FullTypeName);
      }

      return realType;
    }

    /// <summary>
    /// Reads one object image. The format must be 8.1, the image must not be a collection, and the
    /// version must check out. Then come the total length and the real instance type. The caller's
    /// instance is reused only when its type matches, otherwise a new one is made. Either way it
    /// only records where the attribute data lies and how long it is.
    /// </summary>
    internal IUDTPickleNamedInst UnpickleObject(OracleConnection conn, UDTPickleObjectInst pickleObjInst,
                                     UDTPickleContextReader udtImageReader)
    {
      UDTPickleObjectInst retValInst = null;
      UDTObjectType retTypeForInst = null;

      // Start of the image; info_len is measured from here.
      long udtInstStartPos = udtImageReader.Offset;

      byte format_flags = udtImageReader.ReadByte();

      if (!UDTPickleContextReader.Is81format(format_flags))
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT 
                  | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
          OracleTraceFuncName.UnpickleObject, string.Format("Format Flags={0}, TypeName={1}, Error={2}",
          format_flags.ToString(), FullTypeName, ((int)ODPMsgId.UDT_PFORMAT_NOT_SUPPORTED).ToString()));
        throw new OracleException((int)ODPMsgId.UDT_PFORMAT_NOT_SUPPORTED, OracleTraceClassName.UDTObjectType.ToString(), OracleTraceFuncName.UnpickleObject.ToString(),
             OracleStringResourceManager.GetErrorMesg(ODPMsgId.Error, new string[] { string.Format("({0}) '{1}'", ((int)ODPMsgId.UDT_PFORMAT_NOT_SUPPORTED), FullTypeName) }));
      }

      //Sanity - pickle format error to distinguish collection from UDT
      if (UDTPickleContextReader.IsCollectionImage_pctx(format_flags))
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT 
                  | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
          OracleTraceFuncName.UnpickleObject, string.Format("Format Flags={0}, TypeName={1}, Error={2}",
          format_flags.ToString(), FullTypeName, ((int)ODPMsgId.UDT_COLL_IN_OBJ).ToString()));
        throw new OracleException((int)ODPMsgId.UDT_COLL_IN_OBJ, OracleTraceClassName.UDTObjectType.ToString(), OracleTraceFuncName.UnpickleObject.ToString(),
          OracleStringResourceManager.GetErrorMesg(ODPMsgId.Error, new string[] { string.Format("({0}) '{1}'", ((int)ODPMsgId.UDT_COLL_IN_OBJ), FullTypeName) }));
      }

      if (!udtImageReader.ReadAndCheckVersion())
      {
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT 
                  | OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
          OracleTraceFuncName.UnpickleObject, string.Format("TypeName={0}, Error={1}",
          FullTypeName, ((int)ODPMsgId.UDT_CTX_INVALID_PICKLING_VER).ToString()));
        throw new OracleException((int)ODPMsgId.UDT_CTX_INVALID_PICKLING_VER, OracleTraceClassName.UDTObjectType.ToString(), OracleTraceFuncName.UnpickleObject.ToString(),
          OracleStringResourceManager.GetErrorMesg(ODPMsgId.Error, new string[] { string.Format("({0}) '{1}'", ((int)ODPMsgId.UDT_CTX_INVALID_PICKLING_VER), FullTypeName) }));
      }

      // Length of the whole image, header included, counted from udtInstStartPos.
      long info_len = udtImageReader.ReadLength();

      retTypeForInst = GetRealInstType(conn, udtImageReader, format_flags);

      // Safety fallback; GetRealInstType starts from this and returns a non-null type in the code
      // shown.
      if (retTypeForInst == null)
        retTypeForInst = this;

      // Data length is info_len minus the bytes used since the start. Example: info_len 60 with 12
      // bytes of header and prefix read leaves 48 bytes of attribute data.
      if ((pickleObjInst != null) && (pickleObjInst.UDTType == retTypeForInst))
      {
        pickleObjInst.InitUDTInstance(conn, udtImageReader.Image,
          udtImageReader.AbsoluteOffset,
          info_len - (udtImageReader.AbsoluteOffset - udtInstStartPos));

        retValInst = pickleObjInst;
      }
      else
      {
        retValInst = new UDTPickleObjectInst(retTypeForInst, udtImageReader.Image,
                                             udtImageReader.AbsoluteOffset,
                                             info_len - (udtImageReader.AbsoluteOffset - udtInstStartPos));
      }

      // Moves to the end of this image so the caller reads the next value, no matter how much the
      // instance consumed.
      udtImageReader.SkipTo(udtInstStartPos + info_len);

      return retValInst;
    }

    // Unpickle attribute data - Managed Client
    private UDTPickleObjectInst UnpickleAttrInst(OracleConnection conn, UDTPickleObjectInst pickleObjInst,
                                                  UDTPickleContextReader udtImageReader,
                                                  byte len_flags,
                                                  byte immemb)
    {
      // Reads the attributes of an object value. The first attribute gets the caller's length
      // flags: nulls can be embedded through a chain of first attributes, and immemb counts the
      // levels left. Every later attribute reads its own flags through CreateAttrInstance. At
      // least one attribute is required, since index 0 is read unconditionally.
      int attrCnt = this.m_attributeTypes.Length;

      UDTBasedType attrType = this.m_attributeTypes[0];
      IUDTPickleInst attrInst;

      IUDTPickleInst[] attrInsts;

      IUDTPickleInst attr1 = null;

      if (pickleObjInst != null)
      {
        attrInsts = pickleObjInst.Attributes;
        // The caller's attribute array is reused only when its length matches this type's
        // attribute count.
        if ((attrInsts == null) || (attrInsts.Length != attrCnt))
        {
          attrInsts = new IUDTPickleInst[attrCnt];
        }

      }
      else
      {
        attrInsts = new IUDTPickleInst[attrCnt];
      }

      attr1 = attrInsts[0];

      // Embedded null with one level left: this first attribute is the null one. Example: immemb 2
      // recurses with 1 into the first attribute's type, whose own first attribute then becomes
      // null.
      if (UDTPickleContextReader.IsImmediatelyEmbeddedNull(len_flags) && immemb == 1)
      {
        // Level ends here, immediately embedded null
        attr1 = attrType.CreateNullPickleInstance(attr1);

      }
      else if (UDTPickleContextReader.IsImmediatelyEmbeddedNull(len_flags))
      {
        // Next level is also immediately embedded
        attr1 = ((UDTObjectType)attrType).UnpickleAttrInst(conn, (UDTPickleObjectInst)attr1,
                                                           udtImageReader, len_flags, (byte)(immemb - 1));
      }
      else if (UDTPickleContextReader.IsElementNull(len_flags))
      {
        // A null element whose first attribute is an object makes that whole first-attribute chain
        // null through UnpickleObjAttrInstAsNull.
        if (attrType.m_udtDbType == UDTDbType.Object)
        {
          attr1 = ((UDTObjectType)attrType).UnpickleObjAttrInstAsNull(conn, (UDTPickleObjectInst)attr1,
                                                     udtImageReader, len_flags, immemb);
        }
        else
        {
          attr1 = attrType.CreateNullPickleInstance(attr1);
        }
      }
      else
      {
        // Non-null case: the flags were already read, so the overload that takes them is used.
        attr1 = attrType.CreateAttrInstance(conn, attr1, udtImageReader, len_flags);
      }

      attrInsts[0] = attr1;

      for (int i = 1; i < attrCnt; i++)
      {
        attrType = this.m_attributeTypes[i];

        attrInst = attrInsts[i];

        // The three-argument overload reads each attribute's own flags byte from the image.
        attrInsts[i] = attrType.CreateAttrInstance(conn, attrInst, udtImageReader);
      }

      // With a caller instance, its attributes are replaced in place and the same object is
      // returned.
      if (pickleObjInst != null)
      {
        pickleObjInst.InitializeAttributes(attrInsts);
        return pickleObjInst;
      }
      else
        return new UDTPickleObjectInst(this, attrInsts);
    }

    /// <summary>
    /// Marks the first attribute null, recursing while the first attribute is itself an object,
    /// then reads the other attributes from the image as usual. Example: T1 whose first attribute
    /// is T2 whose first is NUMBER: the NUMBER becomes null, then T2's and T1's remaining
    /// attributes are read.
    /// </summary>
    private UDTPickleObjectInst UnpickleObjAttrInstAsNull
	(OracleConnection conn, UDTPickleObjectInst pickleObjInst, 
	UDTPickleContextReader udtImageReader, byte lenFlags, byte immemb)
    {
      int attrCnt = this.m_attributeTypes.Length;

      UDTBasedType attrType;
      IUDTPickleInst attrInst;

      IUDTPickleInst[] attrInsts;

      // Same reuse rule as UnpickleAttrInst: the caller's array is kept only if its length
      // matches.
      if (pickleObjInst != null)
      {
        attrInsts = pickleObjInst.Attributes;
        if ((attrInsts == null) || (attrInsts.Length != attrCnt))
        {
          attrInsts = new IUDTPickleInst[attrCnt];
        }

      }
      else
      {
        attrInsts = new IUDTPickleInst[attrCnt];
      }

      int i = 0;
      attrType = this.m_attributeTypes[i];

      attrInst = attrInsts[i];
      if (attrType.m_udtDbType == UDTDbType.Object)
      {
        attrInsts[i++] = 
	  ((UDTObjectType)attrType).UnpickleObjAttrInstAsNull
          (conn, (UDTPickleObjectInst)attrInst, udtImageReader, 
	   lenFlags, immemb);
      }
      else
      {
        attrInsts[i++] =
          attrType.CreateNullPickleInstance(attrInst);
      }
 
      // Starts at 1 because the first attribute was handled above.
      for (; i < attrCnt; i++)
      {
        attrType = this.m_attributeTypes[i];

        attrInst = attrInsts[i];

        attrInsts[i] = 
          attrType.CreateAttrInstance(conn, attrInst, udtImageReader);

      }

      if (pickleObjInst != null)
      {
        pickleObjInst.InitializeAttributes(attrInsts);
        return pickleObjInst;
      }
      else
        return new UDTPickleObjectInst(this, attrInsts);
    }

    #endregion UDT API For PL/SQL Unmanaged Driver and Client Managed

    #region UDT API for .NET Client

    /// <summary>
    /// Writes the prefix that GetRealInstType reads: length, a flags byte, an optional TOID and an
    /// optional version. It returns the bytes written, including the length field, or 0 when no
    /// prefix is needed. m_toid must be set whenever NeedsToid is true.
    /// </summary>
    protected  int Pickle81Prefix(UDTPickleContextWriter context)
    {
      if (ShouldHavePrefix())
      {
        int writtenBytes = 0;

        int flags = 1;   // PAD
        // Counts the flags byte; TOID and version bytes are added below. Example: a 16-byte TOID
        // with version 3 gives 1 + 16 + 2 = 19 and flags 1 | 4 | 16 = 21.
        int prefix_length = 1;  // Number of prefix_flags

        if (NeedsToid())
        {
          prefix_length += m_toid.Length;

          flags |= 4;
        }

        if (HasVersion())
        {
          flags |= 16;

          // Versions up to 245 take 2 bytes of length; larger ones take 5, matching the two write
          // calls below.
          if (m_version > 245)
            prefix_length += 5;
          else
            prefix_length += 2;
        }

        // Written before the flags so a reader can skip the whole prefix from its length.
        writtenBytes = context.WriteLength(prefix_length);

        writtenBytes += context.WriteData((byte)flags);

        if (NeedsToid())
        {
          writtenBytes += context.WriteData(m_toid);
        }

        if (HasVersion())
        {
          if (m_version > 245)
            writtenBytes += context.WriteLength(m_version);
          else
            writtenBytes += context.WriteSB2(m_version);
        }

        return writtenBytes;
      }
      return 0;
    }


    /// <summary>
    /// Writes an object's attributes. When the first attribute is an object it is written inline
    /// one level deeper, mirroring UDTPickleContextReader's immediately-embedded handling in
    /// UnpickleAttrInst. Other attributes are written in order. Missing instances, when the array
    /// is null or short, are written as nulls.
    /// </summary>
    private int PickleObjectAttributes(OracleConnection conn, UDTPickleContextWriter ctx, IUDTCustomInst data, int depth)
    {
      int writtenBytes = 0;

      // The cast requires the data to be a UDTObjectInst.
      IUDTCustomInst[] attrInsts = ((UDTObjectInst)data).m_attributes;

      int attrCnt = m_attributeTypes.Length;

      UDTBasedType attrType = m_attributeTypes[0];
      int i = 0;
      IUDTCustomInst attrInst = null;

      if((attrInsts == null) || (attrInsts.Length < 1))
      {
        attrInst = null;
      }
      else
      {
        attrInst = attrInsts[0];
      }

      // Only an object-typed first attribute is handled here; otherwise i stays 0 and the loop
      // writes it like the rest.
      if(attrType.UDTTypeCode == UDTDbType.Object)
      {
          i = 1;
          if((attrInst == null) || (attrInst.IsNull))
          {
            // Below the top level the null is written as an embedded-null marker carrying the
            // depth; at depth 0 it is an atomic null.
            if (depth > 0)
            {
              writtenBytes += ctx.WriteImmediatelyEmbeddedElementNull((byte)depth);
            }
            else
            {
              writtenBytes += ctx.WriteAtomicNull();
            }
          }
          else
          {
            // The instance's own type is used, so a subtype value is written with its subtype's
            // attributes.
            UDTObjectType type = (UDTObjectType)attrInst.UDTType;

            writtenBytes += type.PickleObjectAttributes(conn, ctx, attrInst, depth + 1);
          }
      }

      for(;  i < attrCnt; i++)
      {
        if((attrInsts == null) || (attrInsts.Length <= i))
        {
          attrInst = null;
        }
        else
        {
          attrInst = attrInsts[i];
        }

        attrType = this.m_attributeTypes[i];

        if ((attrInst == null) || (attrInst.IsNull))
          writtenBytes += attrType.PickleNull(ctx);
        else if (attrType.UDTTypeCode == UDTDbType.Object)
        {
          // Later object attributes start a new inline chain at depth 1.
          writtenBytes += ((UDTObjectType)attrType).PickleObjectAttributes(conn, ctx, attrInst, 1);
        }
        else
        {
          writtenBytes += attrType.Pickle(conn, ctx, attrInst);
        }
      }

      return writtenBytes;

    }


    /// <summary>
    /// An object null is written as an atomic null marker.
    /// </summary>
    internal override int PickleNull(UDTPickleContextWriter ctx)
    {
      return ctx.WriteAtomicNull();
    }

    /// <summary>
    /// Writes an object image: null becomes an atomic null; an exact-type instance gets header,
    /// prefix and attributes, then the image length is patched into the header. An instance of a
    /// listed subtype is written by its own type. Anything else raises ArgumentException.
    /// </summary>
    internal override int Pickle(OracleConnection conn, UDTPickleContextWriter pickleCtxWriter, IUDTCustomInst objInst)
    {
      UDTObjectType objInstType = (UDTObjectType)objInst.UDTType;

      if (objInst.IsNull)
      {
        return PickleNull(pickleCtxWriter);
      }
      else if (objInstType == this)
      {
        // Taken before the header is written, so the patch position points into the header that
        // WriteImageHeader emits.
        int lengthStartPos = (int)pickleCtxWriter.Offset + 2;

        int length = 0;

        // The header records whether a prefix follows, and ShouldHavePrefix decides both this flag
        // and Pickle81Prefix's output, so they agree.
        length += pickleCtxWriter.WriteImageHeader(this.ShouldHavePrefix());

        length += Pickle81Prefix(pickleCtxWriter);

        length += this.PickleObjectAttributes(conn, pickleCtxWriter, objInst, 0);

        // The patched length covers header, prefix and attributes together.
        pickleCtxWriter.PatchImageLen(lengthStartPos, length);

        return length;

      }
      // Instead of exact oracle type passed by user, one 
      // of its supertype is passed. This means that this
      // UDT is infact a subtype of the original type
      else if (IsSubType(conn, objInstType.FullTypeName))
      {
        return objInstType.Pickle(conn, pickleCtxWriter, objInst);
      }
      throw new ArgumentException(
                OracleStringResourceManager.GetErrorMesg((int)ODPMsgId.UDT_ER_UNSUPPORTED, new string[] { ("'" + this.FullTypeName + "'") }));
    }

    /// <summary>
    /// Loads metadata if needed, then reads the object image, reusing the caller's instance where
    /// UnpickleObject allows.
    /// </summary>
    internal override IUDTPickleNamedInst CreateUDTInstance(OracleConnection conn,
                                                       IUDTPickleNamedInst pickleObjInst,
                                                       UDTPickleContextReader udtImageReader)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry),
                    OracleTraceClassName.UDTObjectType, OracleTraceFuncName.CreateUDTInstance,
                    this.FullTypeName);
      }
      try
      {
        if (!this.HasMetaData)
          conn.GetUDTTypeMetaData(this);

        return UnpickleObject(conn, (UDTPickleObjectInst)pickleObjInst, udtImageReader);
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit),
                      OracleTraceClassName.UDTObjectType, OracleTraceFuncName.CreateUDTInstance,
                      this.FullTypeName);
        }
      }
    }

    /// <summary>
    /// Builds an attribute-level instance from a custom .NET object. The object's exact class must
    /// be this type's custom class, or the custom class of a subtype found by the object's UDT
    /// name. FromCustomObject then fills the attributes.
    /// </summary>
    internal override IUDTCustomNamedInst CreateUDTInstance(OracleConnection conn,
                                                            IOracleCustomType customObj)
    {

      Type customType = GetCustomType(conn);
      UDTObjectType type = null;

      if (customObj.GetType() == customType)
      {
        type = this;
      }
      else
      {
        // Not a final type
        if (m_bIsFinalType)
        {
          // A final type has no subtypes, so any other class is rejected at once.
          throw new ArgumentException(
                OracleStringResourceManager.GetErrorMesg((int)ODPMsgId.UDT_ER_UNSUPPORTED, new string[] { ("'" + this.FullTypeName + "'") }));
        }

        type = GetSubType(conn, customObj);

        if (type == null)
        {
          throw new ArgumentException(
                OracleStringResourceManager.GetErrorMesg((int)ODPMsgId.UDT_ER_UNSUPPORTED, new string[] { ("'" + this.FullTypeName + "'") }));
        }

        // The subtype's custom class must match exactly; a class derived from it is rejected.
        customType = type.GetCustomType(conn);

        if (customObj.GetType() != customType)
        {
          throw new ArgumentException(
            OracleStringResourceManager.GetErrorMesg((int)ODPMsgId.UDT_ER_UNSUPPORTED, new string[] { "'" + type.FullTypeName + "'" }));
        }
      }

      // Describing the type fills attribute custom type codes before FromCustomObject sets values.
      type.DescribeCustomType(conn);

      UDTObjectInst retVal = new UDTObjectInst(type);

      customObj.FromCustomObject(conn, retVal);

      // Marks the instance as holding attribute values rather than a pickled image.
      retVal.SetState(UDTState.Attributes);

      return retVal;
    }

    /// <summary>
    /// Reads an embedded object attribute: the flags byte, and for an embedded null also the
    /// level-count byte that UnpickleAttrInst consumes. An atomic null returns a null instance
    /// without reading further.
    /// </summary>
    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn, IUDTPickleInst pickleObjInst,
                                                          UDTPickleContextReader udtImageReader)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry),
                    OracleTraceClassName.UDTObjectType, OracleTraceFuncName.CreateAttrInstance,
                    this.FullTypeName);
      }
      try
      {
        byte len_flags = udtImageReader.ReadByte();

        byte immemb = 0;

        if (UDTPickleContextReader.IsAtomicNull(len_flags))
          return CreateNullPickleInstance(pickleObjInst);

        if (UDTPickleContextReader.IsImmediatelyEmbeddedNull(len_flags))
        {
          immemb = udtImageReader.ReadByte();
        }

        return UnpickleAttrInst(conn, (UDTPickleObjectInst)pickleObjInst, udtImageReader, len_flags, immemb);
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit),
                      OracleTraceClassName.UDTObjectType, OracleTraceFuncName.CreateAttrInstance,
                      this.FullTypeName);
        }
      }
    }

    /// <summary>
    /// Used when the caller has already read the flags byte; the level count is passed as 0.
    /// </summary>
    internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn, IUDTPickleInst pickleObjInst,
                                               UDTPickleContextReader udtImageReader, byte lenFlags)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry),
                    OracleTraceClassName.UDTObjectType, OracleTraceFuncName.CreateAttrInstance,
                    this.FullTypeName);
      }
      try
      {
        return UnpickleAttrInst(conn, (UDTPickleObjectInst)pickleObjInst, udtImageReader, lenFlags, 0);
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit),
                      OracleTraceClassName.UDTObjectType, OracleTraceFuncName.CreateAttrInstance,
                      this.FullTypeName);
        }
      }
    }

    /// <summary>
    /// Converts a custom attribute value: nulls become a null instance, and any value not
    /// implementing IOracleCustomType raises ArgumentException.
    /// </summary>
    internal override IUDTCustomInst CreateAttrInstance(OracleConnection conn,
                                                         int attrIndex, object attrValue, object udtStatusArray)
    {
      if (IsNullCustomValue(conn, attrIndex, attrValue, udtStatusArray))
        return CreateNullCustomInstance();

      if (!(attrValue is IOracleCustomType))
        throw new ArgumentException(
                OracleStringResourceManager.GetErrorMesg(50073, new string[] { ("'" + attrValue.GetType().FullName + "'"), ("'" + this.FullTypeName + "'") }));

      return CreateUDTInstance(conn, (IOracleCustomType)attrValue);
    }

    /// <summary>
    /// Reuses the caller's instance when it belongs to this exact type, resetting it to null; any
    /// other instance is replaced by a new null instance of this type.
    /// </summary>
    internal override IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst)
    {
      if (pickleInst != null)
      {
        if (pickleInst.UDTType == this)
        {
          pickleInst.InitializePickleNull();
          return pickleInst;
        }
        else
          return new UDTPickleObjectInst(this);
      }
      else
        return new UDTPickleObjectInst(this);
    }

    /// <summary>
    /// Builds the custom .NET object for a pickled instance: describe the type, create the object,
    /// and let ToCustomObject read the attributes. A null object raises InvalidOperationException,
    /// and any exception is reported through HandleError and rethrown unchanged.
    /// </summary>
    internal override object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode,
                                            IUDTPickleInst udtInst)
    {
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Entry),
                    OracleTraceClassName.UDTObjectType, OracleTraceFuncName.GetCustomValue,
                    this.FullTypeName);
      }
      try
      {
        DescribeCustomType(conn);
        IOracleCustomType retVal = CreateCustomObject(conn);
        if (retVal != null)
        {
          retVal.ToCustomObject(conn, udtInst);
        }
        else
        {
          // For some reason couldn't return custom for object type
          throw new InvalidOperationException(
            OracleStringResourceManager.GetErrorMesg((int)ODPMsgId.UDT_ER_UNSUPPORTED, new string[] { ("'" + this.FullTypeName) + "'" }));
        }
        return retVal;
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Private, OracleTraceTag.Error, OracleTraceClassName.UDTObjectType,
                                    OracleTraceFuncName.GetCustomValue, e);
        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
        {
          Trace.Write(OracleTraceLevel.Private, (OracleTraceTag)(OracleTraceTag.UDT | OracleTraceTag.Exit),
                      OracleTraceClassName.UDTObjectType, OracleTraceFuncName.GetCustomValue,
                      this.FullTypeName);
        }
      }
    }

    #region JSON
    /// <summary>
    /// Writes each attribute as a JSON member named by m_attributeNames; the attribute count must
    /// match the name count, since names are indexed by attribute position.
    /// </summary>
    internal void WriteJsonAttributes(OracleConnection conn, Utf8JsonWriter writer, UDTPickleObjectInst objInst)
    {
      this.GetAttrNamesAndTypeNames(conn);
      // Attribute instances are created from the stored image before they are read.
      objInst.PopulateAttrInstances(conn);

      IUDTPickleInst[] attributes = objInst.Attributes;

      for (int i = 0; i < attributes.Length; i++)
      {
        attributes[i].WriteJson(conn, writer, m_attributeNames[i]);
      }
    }

    /// <summary>
    /// Form used when the object is a named member of an enclosing JSON object.
    /// </summary>
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
    {
      UDTPickleObjectInst objInst = (UDTPickleObjectInst)udtInst;

      if (!this.HasMetaData)
      {
        conn.GetUDTTypeMetaData(this);
      }

      writer.WriteStartObject(name);
      this.WriteJsonAttributes(conn, writer, objInst);
      writer.WriteEndObject();
    }

    /// <summary>
    /// Form without a name, for a top-level value or an array element.
    /// </summary>
    internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
    {
      UDTPickleObjectInst objInst = (UDTPickleObjectInst)udtInst;

      if (!this.HasMetaData)
      {
        conn.GetUDTTypeMetaData(this);
      }

      writer.WriteStartObject();
      this.WriteJsonAttributes(conn, writer, objInst);
      writer.WriteEndObject();
    }
    #endregion


    #endregion UDT API for Native - .NET Client

    #region Null management

    /// <summary>
    /// Accepts the exact custom class or any class whose UDT name is a listed subtype.
    /// </summary>
    bool CheckType(OracleConnection conn, IOracleCustomType customObj)
    {
      // Check if the type is equal to or a subtype of this type

      if (customObj.GetType() == GetCustomType(conn))
        return true;
      else
      {
        // May query the dictionary for subtype names on first use.
        return IsSubType(conn, customObj);
      }
    }

    /// <summary>
    /// Decides whether a custom value counts as null. The base check runs first; then a value
    /// implementing INullable reports its own IsNull without a type check. Any other custom value
    /// must be this type or a subtype, and a value that is not IOracleCustomType is rejected. False
    /// means a non-null value was accepted.
    /// </summary>
    internal override bool IsNullCustomValue(OracleConnection conn, int attrIndex, object value,
                                             object udtStatusArray)
    {
      if (base.IsNullCustomValue(conn, attrIndex, value, udtStatusArray))
        return true;

      if (value is IOracleCustomType)
      {
        if (value is INullable)
        {
          // A nullable custom object returns here before CheckType, so its class is not verified
          // at this point.
          return ((INullable)value).IsNull;
        }

        if (!CheckType(conn, (IOracleCustomType)value))
        {
          throw new System.ArgumentException(
                OracleStringResourceManager.GetErrorMesg((int)ODPMsgId.UDT_ER_UNSUPPORTED, new string[] { ("'" + this.FullTypeName + "'") }));
        }
      }
      else
      {
        // Object type will not come in as unmanaged type.
        throw new System.ArgumentException(
                OracleStringResourceManager.GetErrorMesg(50073, new string[] { ("'" + value.GetType().FullName + "'"), ("'" + this.FullTypeName + "'") }));
      }

      return false;
    }

    #endregion Null management

  }

}
