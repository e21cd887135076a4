/*
 * Holds the metadata of an Oracle collection type (PL/SQL index table, nested table or VARRAY) and
 * converts its values between pickled images, .NET custom objects or arrays, and JSON.
 * CreatedFromTDS and ParseTypeInfo build the metadata from a UDTTDSReader. GetElementTypeName can
 * also resolve the element type's name by querying the data dictionary through a chain of owner
 * and synonym lookups. DescribeCustomType must run before custom values are built, because it sets
 * m_customType, the static Null value and the element's CustomTypeCode. UnpickleCollection turns
 * an image into either an inline instance or a locator instance, whose elements a PL/SQL query
 * fetches later; Pickle and PickleCollectionLocator write values back.
 */
namespace OracleInternal.UDT.Types
{
    using System;
    using System.Data;
    using System.Reflection;
    using System.Text.Json;
    using Oracle.ManagedDataAccess.Client;
    using Oracle.ManagedDataAccess.Types;
    using OracleInternal.Common;
    using OracleInternal.UDT.Common;

    /// <summary>
    /// This class is the meta-data representation of a UDT collection type
    /// </summary>
    internal class UDTCollectionType : UDTNamedType
    {
        #region "Constant values for collection type typecode"
        /// <summary>
        /// Collection kind codes as stored in m_typeID by ParseTypeInfo. Pickle writes the code
        /// into the collection header and writes element images only for nested tables and VARRAYs.
        /// </summary>
        internal const byte COLL_PLSQL_INDEX_TABLE = 1;
        internal const byte COLL_NESTED_TABLE = 2;
        /// <summary>
        /// Only VARRAYs are checked against m_maxSize when pickling; the other kinds are not
        /// limited by it here.
        /// </summary>
        internal const byte COLL_VARRAY = 3;
        #endregion

        #region SQL statements
        /// <summary>
        /// Looks up the element type name and owner of a collection type owned by the connected
        /// user, by exact type name bound to :1.
        /// </summary>
        private const string SQL_GetElementFromCurrentUser =
            "SELECT ELEM_TYPE_NAME, ELEM_TYPE_OWNER FROM USER_COLL_TYPES WHERE TYPE_NAME = :1";

        /// <summary>
        /// PL/SQL block that follows the connected user's private synonym chain from :1 with
        /// CONNECT BY NOCYCLE and keeps the last TABLE_NAME collected, which is the end of the
        /// chain. It then opens the ref cursor :2 on USER_COLL_TYPES for a type named either that
        /// target or the original name bound to :3. If no synonym matches, l_syntname stays null
        /// and only :3 can match.
        /// </summary>
        private const string SQL_GetElementFromCurrentUserAndCurrentSynonym =
            "DECLARE CURSOR usyn_cur IS SELECT table_name from user_synonyms; TYPE table_name_type IS TABLE OF usyn_cur%ROWTYPE; table_names table_name_type; lastrow BINARY_INTEGER := null; l_syntname user_synonyms.table_name%TYPE; BEGIN SELECT TABLE_NAME BULK COLLECT INTO table_names FROM USER_SYNONYMS START WITH SYNONYM_NAME = :1 CONNECT BY NOCYCLE PRIOR TABLE_NAME = SYNONYM_NAME; IF table_names.LAST IS NOT NULL THEN   lastrow := table_names.LAST;   l_syntname := table_names(lastrow).table_name; END IF; OPEN :2 FOR SELECT  ELEM_TYPE_NAME, ELEM_TYPE_OWNER   FROM USER_COLL_TYPES   WHERE (TYPE_NAME = l_syntname OR TYPE_NAME = :3); END;";

        /// <summary>
        /// Matches USER_COLL_TYPES against every name reached by walking PUBLIC synonyms from :1,
        /// plus the original name :2 added through the UNION with DUAL, so a direct name still
        /// matches when no synonym exists.
        /// </summary>
        private const string SQL_GetElementFromCurrentUserAndPublicSynonym =
            "SELECT ELEM_TYPE_NAME, ELEM_TYPE_OWNER FROM USER_COLL_TYPES WHERE TYPE_NAME IN (SELECT TABLE_NAME FROM ALL_SYNONYMS START WITH SYNONYM_NAME = :1 AND  OWNER = 'PUBLIC' CONNECT BY NOCYCLE PRIOR TABLE_NAME = SYNONYM_NAME AND TABLE_OWNER = OWNER UNION SELECT :2  FROM DUAL) ";

        /// <summary>
        /// Same synonym walk as the current-user block, but the final cursor reads ALL_COLL_TYPES,
        /// so a private synonym that points at a collection owned by another schema can be
        /// resolved.
        /// </summary>
        private const string SQL_GetElementFromOtherUserAndCurrentSynonym =
            "DECLARE CURSOR usyn_cur IS SELECT table_name from user_synonyms; TYPE table_name_type IS TABLE OF usyn_cur%ROWTYPE; table_names table_name_type; lastrow BINARY_INTEGER := null; l_syntname user_synonyms.table_name%TYPE; BEGIN SELECT TABLE_NAME BULK COLLECT INTO table_names FROM USER_SYNONYMS START WITH SYNONYM_NAME = :1 CONNECT BY NOCYCLE PRIOR TABLE_NAME = SYNONYM_NAME; IF table_names.LAST IS NOT NULL THEN   lastrow := table_names.LAST;   l_syntname := table_names(lastrow).table_name; END IF; OPEN :2 FOR SELECT  ELEM_TYPE_NAME, ELEM_TYPE_OWNER   FROM ALL_COLL_TYPES   WHERE (TYPE_NAME = l_syntname OR TYPE_NAME = :3); END;";

        /// <summary>
        /// Direct lookup by owner and type name in ALL_COLL_TYPES; used first when the collection's
        /// owner is not the connected user.
        /// </summary>
        private const string SQL_GetElementFromAllUser =
            "SELECT ELEM_TYPE_NAME, ELEM_TYPE_OWNER FROM ALL_COLL_TYPES WHERE OWNER = :1 AND TYPE_NAME = :2";

        /// <summary>
        /// Resolves the owner and type name through any synonym named :1/:2 in ALL_SYNONYMS, using
        /// one DISTINCT subquery for the owner and one for the name, then reads that type's element
        /// from ALL_COLL_TYPES.
        /// </summary>
        private const string SQL_GetElementFromOtherUserAndAllSynonym =
            "SELECT ELEM_TYPE_NAME, ELEM_TYPE_OWNER FROM ALL_COLL_TYPES WHERE OWNER = (SELECT DISTINCT TABLE_OWNER FROM ALL_SYNONYMS WHERE SYNONYM_NAME=:1) AND TYPE_NAME = (SELECT DISTINCT TABLE_NAME FROM ALL_SYNONYMS WHERE SYNONYM_NAME=:2) ";

        /// <summary>
        /// PL/SQL block that walks PUBLIC synonyms from :1, keeps only targets that exist in
        /// ALL_TYPES, and loads the single match into the_type/the_owner with SELECT INTO. That
        /// statement raises an error unless exactly one row matches. The ref cursor :2 then returns
        /// the element type of that owner's collection.
        /// </summary>
        private const string SQL_GetElementFromOtherUserAndPublicSynonym =
            "DECLARE   the_owner VARCHAR2(100);   the_type  VARCHAR2(100); BEGIN  SELECT TABLE_NAME, TABLE_OWNER INTO THE_TYPE, THE_OWNER  FROM ALL_SYNONYMS  WHERE TABLE_NAME IN (SELECT TYPE_NAME FROM ALL_TYPES)  START WITH SYNONYM_NAME = :1 AND OWNER = 'PUBLIC'  CONNECT BY NOCYCLE PRIOR TABLE_NAME = SYNONYM_NAME AND TABLE_OWNER = OWNER; OPEN :2 FOR SELECT ELEM_TYPE_NAME, ELEM_TYPE_OWNER FROM ALL_COLL_TYPES  WHERE TYPE_NAME = THE_TYPE and OWNER = THE_OWNER; END;";

        /// <summary>
        /// Template whose {0} is replaced with the collection's full type name. It counts the
        /// elements in the collection bound to :2 into :1 and opens :3 only when the count is
        /// positive. Each row is ROWNUM at ordinal 0 and COLUMN_VALUE at ordinal 1.
        /// </summary>
        private const string SQL_CollLocatorGetBuiltInElements =
            "begin SELECT count(*) into :1 FROM TABLE(CAST(:2 AS {0})); if :1 > 0 then open :3 for SELECT ROWNUM, COLUMN_VALUE FROM TABLE( CAST(:2 AS {0})); end if ; end;";

        /// <summary>
        /// Same as the built-in template, but each element is selected as SYS_NC_ROWINFO$ so that
        /// object-typed elements come back as whole instances at ordinal 1.
        /// </summary>
        private const string SQL_CollLocatorGetUDTElements =
            "begin SELECT count(*) into :1 FROM TABLE(CAST(:2 AS {0})); if :1 > 0 then open :3 for SELECT ROWNUM, SYS_NC_ROWINFO$ FROM TABLE( CAST(:2 AS {0})); end if ; end;";
        #endregion

        #region Fields
        /// <summary>
        /// One of the COLL_* codes, read from the type descriptor in ParseTypeInfo and written into
        /// each collection header by Pickle.
        /// </summary>
        internal byte m_typeID;
        /// <summary>
        /// Maximum element count read from the type descriptor. Pickle rejects a VARRAY whose
        /// element count is larger; for example, a limit of 5 with 6 elements throws.
        /// </summary>
        internal long m_maxSize;
        /// <summary>
        /// Element type parsed from the descriptor by ParseTypeInfo. Most conversion paths
        /// dereference it, so it must be set before any value is pickled, unpickled or written as
        /// JSON.
        /// </summary>
        internal UDTBasedType m_elementType;
        /// <summary>
        /// Set only when an IOracleCustomTypeFactory produced a custom type. GetNullCustomValue
        /// then requires that type to expose a static Null value.
        /// </summary>
        private bool m_bCustomTypeDefined;
        #endregion

        #region public functions

        /// <summary>
        /// Create UDT instance from the TDS returned by the meta-data query.
        /// </summary>
        /// <param name="conn">Connection object on which command will be executed.</param>
        /// <param name="parent">Parent type, if any.  Otherwise, null can be passed.</param>
        /// <param name="index">Current Index into the ordered list of types.  These types will be returned in reverse 
        /// order from the meta-data query.  This is why we need a "current" index.</param>
        /// <param name="tds">TDS reader object to access the TDS information</param>
        /// <returns>A UserDefinedType object that describes the requested UDT</returns>
        internal static UDTCollectionType CreatedFromTDS(OracleConnection conn, UDTNamedType parent,
                                                        int index, UDTTDSReader tds)
        {
            // The entry trace dereferences parent, so the parent argument is used whenever private
            // tracing is on.
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTCollectionType, OracleTraceFuncName.CreatedFromTDS,
                    "Parent type is {0}", parent.FullTypeName);
            UDTCollectionType collType = null;
            try
            {
                // Construction and parsing must happen in this order: the constructor registers
                // the name, index and Array type code through the base class, and ParseTypeInfo
                // then consumes the descriptor bytes at the reader's current position.
                collType = new UDTCollectionType(conn, parent, index);
                collType.ParseTypeInfo(conn, index, tds);
                // Collection types are always recorded as final, instantiable and not a subtype,
                // whatever the descriptor says; only object types carry inheritance.
                collType.m_bIsFinalType = true;
                collType.m_bIsInstantiable = true;
                collType.m_bIsSubType = false;
                return collType;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.CreatedFromTDS,
                    "Parent type is {0}.  Coll Type is {1}",
                    parent.FullTypeName,
                    collType != null ? collType.FullTypeName : string.Empty);
            }

        }
        #endregion

        #region Static private methods

        #region GetElementTypeName
        /// <summary>
        /// Reads the first row only: ordinal 0 is the element type name and ordinal 1 the owner,
        /// which becomes an empty string when NULL (as for built-in element types). It returns null
        /// when the reader is null or has no rows, and GetElementTypeName takes that as the signal
        /// to try the next lookup.
        /// </summary>
        private static UDTSQLName GetElementTypeName(OracleDataReader attributes)
        {
            string owner = string.Empty;
            string name = string.Empty;
            UDTSQLName elementTypeName = null;

            if (attributes != null && attributes.Read())
            {
                name = attributes.GetString(0);

                if (!attributes.IsDBNull(1))
                    owner = attributes.GetString(1);

                elementTypeName = new UDTSQLName(owner, name);
            }

            return elementTypeName;
        }
        #endregion

        #region GetElementTypeName
        /// <summary>
        /// Tries a fixed sequence of dictionary queries until one returns a row. For a collection
        /// in the connected user's schema the order is: own types, other-user private synonym, own
        /// private synonym, own public synonym, all synonyms, then public synonyms of other users,
        /// which is at most six queries. For another owner it is: owner-qualified lookup, all
        /// synonyms, public synonyms, which is at most three. Each query is disposed before the
        /// next one runs.
        /// </summary>
        internal static UDTSQLName GetElementTypeName(OracleConnection conn, UDTCollectionType collType)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetElementTypeName, "{0} Collection in {1} schema",
                    collType.FullTypeName, conn.m_oracleConnectionImpl.ConnectedUserName);


            UDTSQLState sqlState;

            UDTSQLName elementTypeName = null;
            OracleDataReader reader = null;
            OracleCommand cmd = null;

            try
            {
                // The starting state depends only on whether the type's owner matches the
                // connected user; the following states are fixed by the transitions below.
                if (collType.m_sqlName.IsSameOwner(conn))
                    sqlState = UDTSQLState.CURRENT_USER;
                else
                    sqlState = UDTSQLState.OTHER_USER;

                // Each case sets the next state before the shared check below; a non-null name
                // overrides that with BREAK. Because the try and catch around the loop are outside
                // it, an exception from any query ends the whole search rather than moving on to
                // the next state.
                while (sqlState != UDTSQLState.BREAK)
                {
                    try
                    {
                        if (ProviderConfig.m_bTraceLevelPrivate)
                            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                                OracleTraceFuncName.GetElementTypeName, "Getting element type name for {0} type in {1} schema in state = {2}",
                                collType.FullTypeName, conn.m_oracleConnectionImpl.ConnectedUserName, sqlState.ToString());

                        switch (sqlState)
                        {
                            case UDTSQLState.CURRENT_USER:
                                {
                                    cmd = new OracleCommand(SQL_GetElementFromCurrentUser, conn);
                                    cmd.BindByName = false;
                                    cmd.Parameters.Add("TYPENAME", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    reader = cmd.ExecuteReader();
                                    elementTypeName = GetElementTypeName(reader);
                                    // After the current user's own types, the next state is the
                                    // other-user private synonym lookup, not the current-user
                                    // synonym lookup, so a private synonym is first checked
                                    // against ALL_COLL_TYPES.
                                    sqlState = UDTSQLState.OTHER_USER_CURRENT_SYNONYM;
                                    break;
                                }
                            // Reached only from OTHER_USER_CURRENT_SYNONYM. It repeats the private
                            // synonym walk but restricts the result to USER_COLL_TYPES.
                            case UDTSQLState.CURRENT_USER_CURRENT_SYNONYM:
                                {
                                    cmd = new OracleCommand(SQL_GetElementFromCurrentUserAndCurrentSynonym, conn);
                                    cmd.BindByName = false;
                                    cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    cmd.Parameters.Add("AttributeRefCursor", OracleDbType.RefCursor, ParameterDirection.Output);
                                    cmd.Parameters.Add("TYPENAME2", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    cmd.ExecuteNonQuery();

                                    // With positional binding, Parameters[1] is the ref cursor
                                    // bound to :2. A null or NULL cursor leaves elementTypeName
                                    // null, so the search goes on to the next state.
                                    OracleRefCursor refCursor = cmd.Parameters[1].Value as OracleRefCursor;
                                    if (refCursor != null && !refCursor.IsNull)
                                    {
                                        try
                                        {
                                            reader = refCursor.GetDataReader(false);
                                            elementTypeName = GetElementTypeName(reader);
                                        }
                                        finally
                                        {
                                            // The ref cursor is disposed right after its single
                                            // row has been read; the reader it produced is
                                            // disposed in the finally block of the loop body.
                                            refCursor.Dispose();
                                        }
                                    }
                                    sqlState = UDTSQLState.CURRENT_USER_PUBLIC_SYNONYM;
                                    break;
                                }
                            case UDTSQLState.CURRENT_USER_PUBLIC_SYNONYM:
                                {
                                    cmd = new OracleCommand(SQL_GetElementFromCurrentUserAndPublicSynonym, conn);
                                    cmd.BindByName = false;
                                    cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    cmd.Parameters.Add("TYPENAME2", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    reader = cmd.ExecuteReader();
                                    elementTypeName = GetElementTypeName(reader);
                                    // From the current-user public synonym lookup the search goes
                                    // on to the all-synonyms lookup, which the other-owner path
                                    // also visits.
                                    sqlState = UDTSQLState.OTHER_USER_ALL_SYNONYM;
                                    break;
                                }
                            case UDTSQLState.OTHER_USER_CURRENT_SYNONYM:
                                {
                                    cmd = new OracleCommand(SQL_GetElementFromOtherUserAndCurrentSynonym, conn);
                                    cmd.BindByName = false;
                                    cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    cmd.Parameters.Add("AttributeRefCursor", OracleDbType.RefCursor, ParameterDirection.Output);
                                    cmd.Parameters.Add("TYPENAME2", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    cmd.ExecuteNonQuery();

                                    OracleRefCursor refCursor = cmd.Parameters[1].Value as OracleRefCursor;
                                    if (refCursor != null && !refCursor.IsNull)
                                    {
                                        try
                                        {
                                            reader = refCursor.GetDataReader(false);
                                            elementTypeName = GetElementTypeName(reader);
                                        }
                                        finally
                                        {
                                            refCursor.Dispose();
                                        }
                                    }
                                    // Next comes CURRENT_USER_CURRENT_SYNONYM, so this state is
                                    // used only on the same-owner path.
                                    sqlState = UDTSQLState.CURRENT_USER_CURRENT_SYNONYM;
                                    break;
                                }
                            // Starting state when the type's owner differs from the connected
                            // user; it binds both the owner (:1) and the type name (:2).
                            case UDTSQLState.OTHER_USER:
                                {
                                    cmd = new OracleCommand(SQL_GetElementFromAllUser, conn);
                                    cmd.BindByName = false;
                                    cmd.Parameters.Add("TYPEOWNER", OracleDbType.Varchar2, collType.OwnerName, ParameterDirection.Input);
                                    cmd.Parameters.Add("TYPENAME", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    reader = cmd.ExecuteReader();
                                    elementTypeName = GetElementTypeName(reader);
                                    // After a failed owner-qualified lookup, synonyms are tried
                                    // through ALL_SYNONYMS.
                                    sqlState = UDTSQLState.OTHER_USER_ALL_SYNONYM;
                                    break;
                                }
                            case UDTSQLState.OTHER_USER_ALL_SYNONYM:
                                {
                                    cmd = new OracleCommand(SQL_GetElementFromOtherUserAndAllSynonym, conn);
                                    cmd.BindByName = false;
                                    cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    cmd.Parameters.Add("TYPENAME2", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    reader = cmd.ExecuteReader();
                                    elementTypeName = GetElementTypeName(reader);
                                    // A failed all-synonyms lookup moves to the public-synonym
                                    // block, the last state on both paths.
                                    sqlState = UDTSQLState.OTHER_USER_PUBLIC_SYNONYM;
                                    break;
                                }
                            // Binds only :1 and the output cursor :2. If the SELECT INTO inside
                            // the block finds no match or several matches, ExecuteNonQuery throws
                            // and the outer catch reports the type as invalid.
                            case UDTSQLState.OTHER_USER_PUBLIC_SYNONYM:
                                {
                                    cmd = new OracleCommand(SQL_GetElementFromOtherUserAndPublicSynonym, conn);
                                    cmd.BindByName = false;
                                    cmd.Parameters.Add("TYPENAME1", OracleDbType.Varchar2, collType.TypeName, ParameterDirection.Input);
                                    cmd.Parameters.Add("AttributeRefCursor", OracleDbType.RefCursor, ParameterDirection.Output);
                                    cmd.ExecuteNonQuery();

                                    OracleRefCursor refCursor = cmd.Parameters[1].Value as OracleRefCursor;
                                    if (refCursor != null && !refCursor.IsNull)
                                    {
                                        try
                                        {
                                            reader = refCursor.GetDataReader(false);
                                            elementTypeName = GetElementTypeName(reader);
                                        }
                                        finally
                                        {
                                            refCursor.Dispose();
                                        }
                                    }
                                    // Last state on both paths: the loop ends after this whether
                                    // or not a name was found.
                                    sqlState = UDTSQLState.BREAK;
                                    break;
                                }
                        }

                        // A result from any state ends the loop at once, so the lookup that comes
                        // first in the sequence wins.
                        if (elementTypeName != null) sqlState = UDTSQLState.BREAK;  //exit while loop
                    }
                    finally
                    {
                        // The reader and command are disposed after every state and reset to null,
                        // so the next state starts with fresh objects and none outlive the loop.
                        if (reader != null)
                        {
                            reader.Dispose();
                            reader = null;
                        }
                        if (cmd != null)
                        {
                            cmd.Dispose();
                            cmd = null;
                        }
                    }
                }

                // Reached only after the loop has ended; a null name here means every state
                // returned no rows.
                if (elementTypeName != null) return elementTypeName;

                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetElementTypeName, string.Format(
                    "Collection TypeName={0}, Error={1}",
                    collType.FullTypeName, (-7304).ToString()));

                // This throw is also caught by the catch below, which traces it again and replaces
                // it with an equal exception. Callers therefore always see
                // InvalidOperationException with ODP_INVALID_VALUE, whether the type was not found
                // or a query failed.
                throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(
                    ResourceStringConstants.ODP_INVALID_VALUE, collType.FullTypeName));
            }
            catch (Exception ex)
            {
                // The original exception's message goes only to the trace. The new exception does
                // not carry it as an inner exception.
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetElementTypeName, string.Format(
                    "Collection TypeName={0}, Error={1}, Exception Message={2}",
                    collType.FullTypeName, (-7304).ToString(), ex.Message));

                throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(
                    ResourceStringConstants.ODP_INVALID_VALUE, collType.FullTypeName));
            }
            finally
            {
                // Runs on success and on failure; a failed lookup is traced with "<null>" as the
                // element name.
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                        OracleTraceFuncName.GetElementTypeName, "{0} Collection in {1} schema: Get element type name = {2}",
                        collType.FullTypeName, conn.m_oracleConnectionImpl.ConnectedUserName,
                        elementTypeName != null ? elementTypeName.FullTypeName : "<null>");
            }
        }
        #endregion

        #endregion

        #region Private constructor

        /// <summary>
        /// Private: instances come only from CreatedFromTDS. The base class receives
        /// UDTDbType.Array as the type code for every collection kind.
        /// </summary>
        UDTCollectionType(OracleConnection conn, UDTNamedType parent, int idx)
            : base(conn, parent, idx, UDTDbType.Array)
        {
        }
        #endregion

        #region Internal Properties

        /// <summary>
        /// A collection can be used as an attribute only if its element type can; the answer is
        /// delegated entirely to m_elementType.
        /// </summary>
        internal override bool IsSupportedAttributeType
        {
            get
            {
                return m_elementType.IsSupportedAttributeType;
            }
        }

        //* binding data
        #region MightHasResource
        internal override bool MightHasResource
        {
            // Cached: the element type is asked once, and later calls return m_bHasResource
            // because m_bCheckResource has been set.
            get
            {
                if (m_bCheckResource)
                    return m_bHasResource;

                // The collection might hold a resource exactly when its element type might, for
                // example LOB elements if that element type reports so.
                m_bHasResource = m_elementType.MightHasResource;

                m_bCheckResource = true;
                return m_bHasResource;
            }
        }
        #endregion

        #endregion

        #region converting metadata to its representation

        #region ParseTypeInfo

        /// <summary>
        /// This function parses the meta-data from the TDS 
        /// coming back from the meta-data query, for collection UDTs
        /// </summary>
        /// <param name="conn">Oracle connection instance</param>
        /// <param name="index">Index into the ordered list of types.  These types will be returned in reverse
        /// order from the meta-data query.  This is why we need a "current" index.</param>
        /// <param name="tdsReader">TDS reader object</param>
        internal override void ParseTypeInfo(OracleConnection conn, int index, UDTTDSReader tdsReader)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.ParseTypeInfo, FullTypeName);

            try
            {
                //* read total type size
                long nextOffset = tdsReader.ReadLong();
                //* read max # of elements
                m_maxSize = tdsReader.ReadLong();
                //* read type id = array or table
                m_typeID = tdsReader.ReadByte();

                // The descriptor places the element type at the offset read first. The reader
                // jumps there, parses the element type, and then returns to fromOffset, the byte
                // just after the type id. Callers that go on reading depend on that restore.
                long fromOffset = tdsReader.RelativeOffset;
                tdsReader.SkipTo(nextOffset);

                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                        OracleTraceFuncName.ParseTypeInfo, "Getting element type info of the {0} collection type", FullTypeName);

                // GetAttrType parses the element type at nextOffset and may consume bytes there;
                // this is why the position is restored afterwards.
                m_elementType = GetAttrType(conn, tdsReader);

                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                        OracleTraceFuncName.ParseTypeInfo, "Element type of the {0} collection type is {1}",
                        FullTypeName, m_elementType.FullTypeName);

                // Without this jump back, the caller would continue reading from the end of the
                // element type description instead of right after this collection's header fields.
                tdsReader.SkipTo(fromOffset);
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.ParseTypeInfo, FullTypeName);
            }

        }
        #endregion

        #region GetMetaData
        //* database call, try to read typeinfo
        protected override void GetMetaData(OracleConnection conn, OracleCommand getTypeCmd)
        {
            //* share this traverse codes with subclass.
            GetCommonMetaData(conn, getTypeCmd);
        }
        #endregion

        #endregion

        #region Internal methods

        /// <summary>
        /// Read by DescribeCustomType, which sets the element's CustomTypeCode through it.
        /// </summary>
        internal UDTBasedType ElementType
        {
            get { return m_elementType; }
        }

        #region DescribeCustomType
        /// <summary>
        /// Sets m_customType from the factory. An IOracleCustomTypeFactory gives the type of one
        /// created object, and its static Null property value is cached. An IOracleArrayTypeFactory
        /// gives the type of an empty array, used when no custom type is set yet, and decides how
        /// elements are converted. A factory may implement both interfaces; then failures on the
        /// custom-object side are ignored and the array side still runs.
        /// </summary>
        protected override void DescribeCustomType(object customTypeFactory, OracleConnection conn)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.DescribeCustomType, FullTypeName);

            try
            {
                // Both branches can run for the same factory because they are separate if
                // statements, not if/else.
                if (customTypeFactory is IOracleCustomTypeFactory)
                {
                    if (ProviderConfig.m_bTraceLevelPrivate)
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                            OracleTraceFuncName.DescribeCustomType, "Custom type for {0} is an IOracleCustomTypeInstance", FullTypeName);

                    try
                    {
                        //* this is the one constructed by user, not by ODP.
                        //* we cannot distinguish mistake by user. if user has mistake, RunTime.Exception occurs.
                        //* hold to have the only custom type constructed by ODP
                        try
                        {
                            // A throwaway object is created only to learn its runtime type; its
                            // contents are not used.
                            m_customType = ((IOracleCustomTypeFactory)customTypeFactory).CreateObject().GetType();
                        }

                        catch (Exception ex)
                        {
                            throw new InvalidOperationException(
                                OracleStringResourceManager.GetErrorMesg(50071,
                                    "'" + FullTypeName + "'"), ex);
                        }

                        if (m_customType != null)
                        {
                            if (ProviderConfig.m_bTraceLevelPrivate)
                                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                                    OracleTraceFuncName.DescribeCustomType, "Custom Type of {0} collection type is {1}",
                                    FullTypeName, m_customType.ToString());

                            // Set before the Null lookup, so GetNullCustomValue can detect a
                            // custom type without a Null property.
                            m_bCustomTypeDefined = true;

                            //* read Null property
                            PropertyInfo nullProp = m_customType.GetProperty(NullPropertyName);
                            // Type.GetProperty with only a name searches public members, and
                            // static members are not found through base types. The loop therefore
                            // climbs the hierarchy by hand and stops before System.Object or when
                            // BaseType becomes null.
                            if (nullProp == null)
                            {
                                Type curType = m_customType;
                                do
                                {
                                    curType = curType.BaseType;
                                    if ((curType != null) && (curType.FullName != "System.Object"))
                                    {
                                        nullProp = curType.GetProperty(NullPropertyName);
                                    }

                                } while ((nullProp == null) && (curType != null));
                            }

                            // GetValue(null, null) reads the property statically, so it must be a
                            // static property; an instance property makes GetValue throw. That
                            // exception is caught below and rethrown, unless the factory is also
                            // an array factory.
                            if (nullProp != null)
                                m_customTypeNullProperty = nullProp.GetValue(null, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is ignored only for a factory that also implements
                        // IOracleArrayTypeFactory; the array branch below then supplies
                        // m_customType.
                        if (!(customTypeFactory is IOracleArrayTypeFactory))
                        {
                            throw new InvalidOperationException(
                                OracleStringResourceManager.GetErrorMesg(50071,
                                    "'" + FullTypeName + "'"), ex);
                        }
                    }
                }

                if (customTypeFactory is IOracleArrayTypeFactory)
                {
                    if (ProviderConfig.m_bTraceLevelPrivate)
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                            OracleTraceFuncName.DescribeCustomType, "Custom type for {0} is an IOracleArrayTypeInstance", FullTypeName);


                    UDTBasedType elementType = this.ElementType;

                    Type arrayInst;
                    try
                    {
                        // CreateArray(0) is called only to get the array's runtime type, for
                        // example int[], from which the element type is read below.
                        arrayInst = ((IOracleArrayTypeFactory)customTypeFactory).CreateArray(0).GetType();

                        // A type already set by the custom-object branch takes priority; otherwise
                        // the array type becomes the custom type.
                        if (m_customType == null)
                        {
                            m_customType = arrayInst;
                            if (ProviderConfig.m_bTraceLevelPrivate)
                                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                                    OracleTraceFuncName.DescribeCustomType, "Custom Type of {0} collection type is {1}",
                                    FullTypeName, m_customType.ToString());
                        }
                    }

                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(
                            OracleStringResourceManager.GetErrorMesg(50071,
                                "'" + FullTypeName + "'"), ex);
                    }

                    if (arrayInst == null)
                    {
                        throw new InvalidOperationException(
                            OracleStringResourceManager.GetErrorMesg(50071,
                                "'" + FullTypeName + "'"));
                    }

                    // Object-typed elements, XML excluded, are converted as UDTs. Every other
                    // element takes its code from the .NET element type of the array.
                    if (elementType.IsUDTType && !elementType.IsXmlType)
                    {
                        elementType.CustomTypeCode = CustomTypeCode.Udt;

                        if (ProviderConfig.m_bTraceLevelPrivate)
                            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                                OracleTraceFuncName.DescribeCustomType, "Element Custom Type of {0} collection type is UDT",
                                FullTypeName);
                    }
                    else
                    {
                        Type elementTypeObject = arrayInst.GetElementType();
                        // Keyed by the element type's full name; for example, an int[] array gives
                        // the key "System.Int32". When the key is missing, the element's
                        // CustomTypeCode is left as it was.
                        if (s_mapTypeNameToCustTypeCode.ContainsKey(elementTypeObject.ToString()))
                        {
                            elementType.CustomTypeCode = (CustomTypeCode)s_mapTypeNameToCustTypeCode[elementTypeObject.ToString()];

                            if (ProviderConfig.m_bTraceLevelPrivate)
                                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                                    OracleTraceFuncName.DescribeCustomType, "Element Custom Type code of {0} Collection type is mapped to {1}",
                                    FullTypeName, elementType.CustomTypeCode.ToString());
                        }
                    }
                }
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.DescribeCustomType, FullTypeName);
            }
        }
        #endregion

        #region UnpickleCollection
        /// <summary>
        /// Reads one collection image at the reader's position: a format byte that must pass four
        /// checks, the image length, a length field, and a prefix flag. Inline images become a
        /// UDTPickleCollectionInst over the rest of the image. Otherwise a
        /// UDTPickleCollectionLocatorInst holds the locator bytes. The reader always ends at
        /// startOffset plus the image length, so the next value starts at the right place.
        /// </summary>
        internal IUDTPickleNamedInst UnpickleCollection(OracleConnection conn,
                                                        UDTPickleCollectionInst pickleCollInst, UDTPickleContextReader udtImageReader)
        {
            UDTPickleCollectionInst collInst = null;
            int numElements = 0;

            // Recorded before the format byte is read, because the image length read later counts
            // from here.
            long startOffset = udtImageReader.AbsoluteOffset;

            //* read format flags
            byte format = udtImageReader.ReadByte();

            // The checks run in a fixed order (format, prefix, collection or degenerate image,
            // version), and each throws OracleException with its own negative code and the type
            // name.
            if (!UDTPickleContextReader.Is81format(format))
            {
                //* ora-7321: cannot decode user-defined type image
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTCollectionType, OracleTraceFuncName.UnpickleCollection,
                    string.Format("Format Flags={0}, TypeName={1}, Error={2}",
                    format, FullTypeName, (-7321).ToString()));

                throw new OracleException(
                    -7321,
                    OracleTraceClassName.UDTCollectionType.ToString(),
                    OracleTraceFuncName.UnpickleCollection.ToString(),
                    OracleStringResourceManager.GetErrorMesg(50087,
                    string.Format("({0}) '{1}'",
                     -7321,
                     FullTypeName)));
            }

            if (!UDTPickleContextReader.HasPrefix(format))
            {
                //* ora-7322: no type prefix found in the type image
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTCollectionType, OracleTraceFuncName.UnpickleCollection,
                    string.Format("Format Flags={0}, TypeName={1}, Error={2}",
                    format, FullTypeName, (-7322).ToString()));

                throw new OracleException(
                    -7322,
                    OracleTraceClassName.UDTCollectionType.ToString(),
                    OracleTraceFuncName.UnpickleCollection.ToString(),
                    OracleStringResourceManager.GetErrorMesg(50087,
                    string.Format("({0}) '{1}'",
                     -7322,
                     FullTypeName)));
            }

            // Both ordinary collection images and degenerate images are accepted.
            if (!UDTPickleContextReader.IsCollectionImage_pctx(format) && !UDTPickleContextReader.IsDegenerateImage_pctx(format))
            {
                //* ora-7325: unknown type format detected in a type prefix
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTCollectionType, OracleTraceFuncName.UnpickleCollection,
                    string.Format("Format Flags={0}, TypeName={1}, Error={2}",
                    format, FullTypeName, (-7325).ToString()));

                throw new OracleException(
                    -7325,
                    OracleTraceClassName.UDTCollectionType.ToString(),
                    OracleTraceFuncName.UnpickleCollection.ToString(),
                    OracleStringResourceManager.GetErrorMesg(50087,
                    string.Format("({0}) '{1}'",
                     -7325,
                     FullTypeName)));
            }

            // ReadAndCheckVersion consumes the version bytes whether or not they are accepted, so
            // the lengths that follow are read from the right position.
            if (!udtImageReader.ReadAndCheckVersion())
            {
                //* ora-7326: unknown type image version found in the type prefix
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT,
                    OracleTraceClassName.UDTCollectionType, OracleTraceFuncName.UnpickleCollection,
                    string.Format("TypeName={0}, Error={1}", FullTypeName,
                    (-7326).ToString()));

                throw new OracleException(
                    -7326,
                    OracleTraceClassName.UDTCollectionType.ToString(),
                    OracleTraceFuncName.UnpickleCollection.ToString(),
                    OracleStringResourceManager.GetErrorMesg(50087,
                    string.Format("({0}) '{1}'",
                     -7326,
                     FullTypeName)));
            }

            //* read the length of the image
            long typeImageLen = udtImageReader.ReadLength();

            //* read the length of the per type OID
            int typeOIDLen = udtImageReader.ReadLength();

            //* read the collection element prefix
            var collElemPrefixFlag = udtImageReader.ReadByte();

            //* the current image is coll images
            //* check prefix

            if (UDTPickleContext.IsInLineImage(collElemPrefixFlag))
            {
                //* move to user type code
                udtImageReader.SkipBytes(typeOIDLen - 1);

                //* read user supplied code
                numElements = udtImageReader.ReadByte();

                //* create new instance
                if (pickleCollInst != null)
                {
                    // In the inline branch the length field covers the prefix flag already read,
                    // so the skip is one byte less than it. The byte read after the skip is passed
                    // to SetCollectionUserCode. An existing instance is reused only if it is
                    // itself inline; otherwise a new one is created.
                    if (pickleCollInst.IsInLineImage)
                    {
                        // The instance spans what is left of the image. For example, with
                        // startOffset 100, typeImageLen 50 and the reader now at 110, it gets 50 −
                        // (110 − 100) = 40 bytes.
                        pickleCollInst.InitUDTInstance(conn,
                            udtImageReader.Image, udtImageReader.AbsoluteOffset,
                            typeImageLen - (udtImageReader.AbsoluteOffset - startOffset));
                        collInst = pickleCollInst;
                    }
                    else
                    {
                        collInst = new UDTPickleCollectionInst(this,
                            udtImageReader.Image, (long)udtImageReader.AbsoluteOffset,
                            typeImageLen - (udtImageReader.AbsoluteOffset - startOffset));
                    }

                }
                else
                {
                    collInst = new UDTPickleCollectionInst(this,
                        udtImageReader.Image, (long)udtImageReader.AbsoluteOffset,
                        typeImageLen - (udtImageReader.AbsoluteOffset - startOffset));
                }

                //* keep prefix in case of extracting udt instance(to pickle)
                collInst.PrefixFlag = collElemPrefixFlag;

                //* set as usercode
                udtImageReader.SetCollectionUserCode(numElements);
            }
            else
            {
                //* create new instance
                if (pickleCollInst != null)
                {
                    // For a locator, the payload is the length field minus the prefix flag byte,
                    // starting at the current offset. A passed-in instance is reused only when it
                    // is not inline; an inline one is left alone and a new locator instance is
                    // created.
                    if (!pickleCollInst.IsInLineImage)
                    {
                        pickleCollInst.InitUDTInstance(conn,
                            udtImageReader.Image, udtImageReader.AbsoluteOffset, typeOIDLen - 1);

                        collInst = pickleCollInst;
                    }
                    else
                    {
                        collInst = new UDTPickleCollectionLocatorInst(this,
                            udtImageReader.Image, udtImageReader.AbsoluteOffset, typeOIDLen - 1);
                    }
                }
                else
                {
                    collInst = new UDTPickleCollectionLocatorInst(this,
                        udtImageReader.Image, udtImageReader.AbsoluteOffset, typeOIDLen - 1);
                }

                //* keep prefix in case of extracting udt instance(to pickle)
                collInst.PrefixFlag = collElemPrefixFlag;
            }

            //* move to end of this collection type image
            udtImageReader.SkipTo(startOffset + typeImageLen);

            // The skip above leaves the reader at startOffset + typeImageLen on both branches,
            // even where fewer bytes were consumed.
            return collInst;
        }
        #endregion

        #region PickleNull
        /// <summary>
        /// A null collection is written as a null element marker, not as a header with zero
        /// elements.
        /// </summary>
        internal override int PickleNull(UDTPickleContextWriter ctx)
        {
            //* the collection element is null image. not so store as null image of element
            return ctx.WriteElementNull();
        }
        #endregion

        #region Pickle
        /// <summary>
        /// Writes the header, then each element through m_elementType, and then patches the total
        /// length into the header. The return value is the number of bytes counted in that total.
        /// </summary>
        internal override int Pickle(OracleConnection conn, UDTPickleContextWriter pickleCtxWriter, IUDTCustomInst udtInst)
        {
            UDTCollectionInst inst = (UDTCollectionInst)udtInst;

            // A null instance short-circuits, so the element array and the VARRAY limit are not
            // examined.
            if (inst.IsNull)
            {
                return this.PickleNull(pickleCtxWriter);
            }

            int result = 0;
            // The length field to patch lies two bytes past the writer's position at the start of
            // the header; its value is known only after all elements have been written.
            int startImageLenOffset = (int)pickleCtxWriter.Offset + 2;

            IUDTCustomInst[] arrElements = inst.m_elements;

            //* VArray
            if (m_typeID == COLL_VARRAY && arrElements.Length > m_maxSize)
            {
                // Raised before anything is written, so the writer holds no partial collection
                // when a VARRAY is too long.
                throw new InvalidOperationException(
                    OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "VArray"));
            }

            //* Collection - header

            if ((arrElements == null) || (arrElements.Length == 0))
            {
                // An empty element array produces a header with count 0, and the loop below then
                // adds no bytes.
                result += pickleCtxWriter.WriteCollImageHeader(0, m_version, m_typeID);
            }
            else
            {
                result += pickleCtxWriter.WriteCollImageHeader(arrElements.Length, m_version, m_typeID);
            }

            IUDTCustomInst element = null;

            // For COLL_PLSQL_INDEX_TABLE, or any other type id, the header counts the elements but
            // this loop writes no element images.
            for (int i = 0; i < arrElements.Length; i++)
            {
                element = arrElements[i];

                //* write the value
                //* for 2,3

                if ((m_typeID == UDTCollectionType.COLL_NESTED_TABLE) || (m_typeID == UDTCollectionType.COLL_VARRAY))
                {
                    // A null slot is written as the element type's null image, so element
                    // positions are preserved.
                    if (element == null)
                    {
                        result += m_elementType.PickleNull(pickleCtxWriter);
                    }
                    else
                    {
                        result += m_elementType.Pickle(conn, pickleCtxWriter, arrElements[i]);
                    }
                }
            }

            // Patches result, the sum of the header and element sizes, into the length field
            // located above.
            pickleCtxWriter.PatchImageLen(startImageLenOffset, result);

            return result;
        }

        /// <summary>
        /// Writes a header built from the locator alone; no element data is sent because the
        /// elements are reached through the locator.
        /// </summary>
        internal int PickleCollectionLocator(OracleConnection conn, UDTPickleContextWriter pickleCtxWriter,
                                            UDTPickleCollectionLocatorInst collInst)
        {
            if (collInst.IsNull)
            {
                return this.PickleNull(pickleCtxWriter);
            }

            int result = 0;
            // Same length patching as in Pickle: the field two bytes past the start receives the
            // header's size.
            int startImageLenOffset = (int)pickleCtxWriter.Offset + 2;

            result += pickleCtxWriter.WriteCollImageHeader(collInst.Locator);

            pickleCtxWriter.PatchImageLen(startImageLenOffset, result);

            return result;
        }

        #endregion

        #region CreateUDTInstance
        /// <summary>
        /// Entry point for unpickling. It traces and delegates to UnpickleCollection; the cast
        /// requires pickleCollInst to be null or a UDTPickleCollectionInst.
        /// </summary>
        internal override IUDTPickleNamedInst CreateUDTInstance(OracleConnection conn, IUDTPickleNamedInst pickleCollInst,
            UDTPickleContextReader udtImageReader)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.CreateUDTInstance, FullTypeName);

            try
            {
                return UnpickleCollection(conn, (UDTPickleCollectionInst)pickleCollInst, udtImageReader);
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.CreateUDTInstance, FullTypeName);
            }
        }

        /// <summary>
        /// Wraps a user IOracleCustomType in a new collection instance that the object fills
        /// through FromCustomObject.
        /// </summary>
        internal override IUDTCustomNamedInst CreateUDTInstance(OracleConnection conn, IOracleCustomType customObj)
        {
            this.DescribeCustomType(conn);

            // The object's runtime type must equal the registered custom type exactly; a subclass
            // of it is rejected as well.
            Type instType = GetCustomType(conn);

            if (customObj.GetType() != instType)
            {
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(
                    50071, "'" + FullTypeName + "'"));
            }

            UDTCollectionInst inst = new UDTCollectionInst(this);
            // The state is set before FromCustomObject so that the calls it makes land on a fresh
            // instance in the Element state.
            inst.SetState(UDTState.Element);

            customObj.FromCustomObject(conn, inst);

            return inst;
        }
        #endregion

        #region CreateAttrInstance
        /// <summary>
        /// A collection image cannot be read through the attribute path: both pickle-based
        /// overloads always trace and throw OracleException -7350.
        /// </summary>
        internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn,
            IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader)
        {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT,
                OracleTraceClassName.UDTCollectionType, OracleTraceFuncName.CreateAttrInstance,
                string.Format("TypeName={0}, Error={1}", FullTypeName,
                (-7350).ToString()));

            throw new OracleException(
                -7350,
                OracleTraceClassName.UDTCollectionType.ToString(),
                OracleTraceFuncName.CreateAttrInstance.ToString(),
                OracleStringResourceManager.GetErrorMesg(50087,
                string.Format("({0}) '{1}'",
                 -7350,
                 FullTypeName)));
        }

        internal override IUDTPickleInst CreateAttrInstance(OracleConnection conn,
            IUDTPickleInst pickleInst, UDTPickleContextReader udtImageReader, byte lenFlags)
        {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT,
                OracleTraceClassName.UDTCollectionType, OracleTraceFuncName.CreateAttrInstance,
                string.Format("TypeName={0}, Error={1}", FullTypeName,
                (-7350).ToString()));

            throw new OracleException(
                -7350,
                OracleTraceClassName.UDTCollectionType.ToString(),
                OracleTraceFuncName.CreateAttrInstance.ToString(),
                OracleStringResourceManager.GetErrorMesg(50087,
                string.Format("({0}) '{1}'",
                 -7350,
                 FullTypeName)));
        }

        /// <summary>
        /// Dispatches on the value: a null per IsNullCustomValue gives a null instance, an
        /// IOracleCustomType is wrapped through CreateUDTInstance, and an Array becomes a
        /// collection of element instances. The status array is used only when it is an
        /// OracleUdtStatus[]; anything else is passed on as null.
        /// </summary>
        internal override IUDTCustomInst
            CreateAttrInstance(OracleConnection conn, int attrIndex, object attrValue, object udtStatusArray)
        {
            // IsNullCustomValue runs first and itself throws ArgumentException for values that are
            // neither custom objects nor arrays.
            if (IsNullCustomValue(conn, attrIndex, attrValue, udtStatusArray))
            {
                return CreateNullCustomInstance();
            }
            else if (attrValue is IOracleCustomType)
            {
                return CreateUDTInstance(conn, (IOracleCustomType)attrValue);
            }
            else if (attrValue is Array)
            {
                if (udtStatusArray is OracleUdtStatus[])
                    return CreateCollectionInstance(conn, ((Array)attrValue), (OracleUdtStatus[])udtStatusArray);
                return CreateCollectionInstance(conn, (Array)attrValue, null);
            }

            //* attrValue is other than expected types
            throw new ArgumentException(
                OracleStringResourceManager.GetErrorMesg(50073,
                "'" + attrValue.GetType().FullName + "'", "'" + FullTypeName + "'"));
        }
        #endregion

        #region CreateNullPickleInstance
        /// <summary>
        /// Reuses the given instance by resetting it to null; a new null collection instance is
        /// created only when none is passed.
        /// </summary>
        internal override IUDTPickleInst CreateNullPickleInstance(IUDTPickleInst pickleInst)
        {
            if (pickleInst != null)
            {
                pickleInst.InitializePickleNull();
                return pickleInst;
            }

            return new UDTPickleCollectionInst(this);
        }
        #endregion

        #region GetNullCustomValue
        /// <summary>
        /// Returns the cached static Null value of the custom type. It is null when no
        /// IOracleCustomTypeFactory custom type was described.
        /// </summary>
        internal override object GetNullCustomValue(OracleConnection conn, CustomTypeCode customTypeCode)
        {
            //* update alway cusotm Type.
            try
            {
                // Any exception from describing the custom type is discarded; the checks below
                // work from whatever state the fields are left in.
                DescribeCustomType(conn);
            }
            catch
            {
            }

            // The error is raised only when a custom type was found but has no static Null
            // property; array-only mappings return null here.
            if (m_customTypeNullProperty == null && m_bCustomTypeDefined)
            {
                throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(
                    50072, "'" + m_customType.FullName + "'", "'Null'"));
            }

            return m_customTypeNullProperty;
        }
        #endregion

        #region GetCustomArray
        /// <summary>
        /// Builds an empty .NET array of numElements slots through the array factory, for filling
        /// with element values.
        /// </summary>
        internal Array GetCustomArray(OracleConnection conn, int numElements)
        {
            IOracleArrayTypeFactory arrayTypeFactory;
            try
            {
                DescribeCustomType(conn);
                // Any failure, including a factory that is not an IOracleArrayTypeFactory (the
                // cast throws), is reported as the same InvalidOperationException, and the
                // original exception is not kept.
                arrayTypeFactory = (IOracleArrayTypeFactory)GetCustomTypeFactory(conn);
            }
            catch
            {
                throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(
                    50071, "'" + FullTypeName + "'"));
            }

            if (arrayTypeFactory == null)
            {
                throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(
                    50071, "'" + FullTypeName + "'"));
            }

            return arrayTypeFactory.CreateArray(numElements);
        }
        #endregion

        #region GetCustomValue
        internal override object GetCustomValue(OracleConnection conn, CustomTypeCode customTypeCode, IUDTPickleInst udtInst)
        {
            OracleUdtStatus[] elemStatusArray;
            // Custom-value entry point. It never asks for the collection path, so an
            // IOracleCustomTypeFactory is used when one is registered; the status array is
            // discarded.
            return GetValue(conn, udtInst, false, out elemStatusArray);
        }

        /// <summary>
        /// Returns either a custom object filled through ToCustomObject or, when
        /// bFromCollectionInst is true or the factory is not an IOracleCustomTypeFactory, the
        /// elements unpickled by the instance. In the custom-object case elemStatusArray is null.
        /// </summary>
        internal object GetValue(OracleConnection conn, IUDTPickleInst udtInst,
                                bool bFromCollectionInst, out OracleUdtStatus[] elemStatusArray)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetValue, FullTypeName);
            try
            {
                // Describing first ensures that the element's CustomTypeCode is set before
                // UnpickleElements converts the elements.
                DescribeCustomType(conn);
                object customTypeFactory = GetCustomTypeFactory(conn);


                if (customTypeFactory == null)
                {
                    throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(
                        50071, "'" + FullTypeName + "'"));
                }

                // The cast throws InvalidCastException for other instance kinds; the catch below
                // handles it like any other error and rethrows.
                UDTPickleCollectionInst collInst = (UDTPickleCollectionInst)udtInst;

                if (customTypeFactory is IOracleCustomTypeFactory && !bFromCollectionInst)
                {
                    IOracleCustomType customObj = ((IOracleCustomTypeFactory)customTypeFactory).CreateObject();
                    if (customObj != null)
                    {
                        // This gives user an object of the IOracleCustomType type
                        customObj.ToCustomObject(conn, collInst);
                    }
                    else
                    {
                        throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(
                            50071, "'" + FullTypeName + "'"));
                    }

                    elemStatusArray = null;
                    return customObj;
                }

                // Arrays come from the instance itself, which fills elemStatusArray with
                // per-element statuses.
                return collInst.UnpickleElements(conn, out elemStatusArray);
            }
            catch (Exception ex)
            {
                OracleException.HandleError(OracleTraceLevel.Private,
                    OracleTraceTag.Error, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetValue, ex);
                throw;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetValue, FullTypeName);
            }
        }

        /// <summary>
        /// Runs a PL/SQL block over the locator to count the elements and open a cursor on them. It
        /// returns null when the count is 0, and otherwise a reader whose ordinal 1 holds each
        /// element; the caller must dispose it. elementCount is set from the count even when the
        /// reader is null.
        /// </summary>
        internal OracleDataReader GetDataReaderFromLocator(OracleConnection conn,
            UDTPickleCollectionLocatorInst udtInst, out int elementCount)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetDataReaderFromLocator, FullTypeName);
            try
            {
                UDTPickleCollectionLocatorInst collInst = udtInst;

                OracleCommand cmd = null;
                OracleDataReader elementsReader = null;
                OracleRefCursor refCursor = null;
                UDTBasedType elementType = this.m_elementType;
                try
                {
                    // Object-typed elements need the SYS_NC_ROWINFO$ form; built-in elements use
                    // COLUMN_VALUE.
                    if (elementType.IsUDTType)
                    {
                        cmd = new OracleCommand(string.Format(SQL_CollLocatorGetUDTElements,
                            this.FullTypeName), conn);

                        // The unwrapped actual type is used only in the trace message below; the
                        // query does not depend on it.
                        if (elementType is UDTUPTType)
                            elementType = ((UDTUPTType)elementType).m_actualType;
                    }
                    else
                    {
                        cmd = new OracleCommand(string.Format(SQL_CollLocatorGetBuiltInElements,
                            this.FullTypeName), conn);
                    }

                    if (ProviderConfig.m_bTraceLevelPrivate)
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                            OracleTraceFuncName.GetDataReaderFromLocator, "Getting UDT elements of {0} type for {1} collection locator",
                            elementType.FullTypeName, this.FullTypeName);

                    // Each call builds its own SQL text from the type name and disposes the
                    // command, and this command is kept out of the statement cache.
                    cmd.AddToStatementCache = false;
                    cmd.BindByName = false;

                    // Parameters are added in the order in which :1 (count), :2 (collection) and
                    // :3 (cursor) first appear in the block, since binding is positional.
                    OracleParameter count = new OracleParameter("COUNT", OracleDbType.Int32, ParameterDirection.Output);
                    count.DbType = DbType.Int32; //* must call after setting OracleDbType because of replacing DbType.
                    cmd.Parameters.Add(count);

                    // The locator instance is bound as an Array of this collection type; the block
                    // casts it back to the same type with CAST(:2 AS ...).
                    OracleParameter collInstParam = new OracleParameter("COLLINST", OracleDbType.Array, ParameterDirection.Input);
                    collInstParam.UdtTypeName = this.FullTypeName;
                    collInstParam.Value = collInst;
                    cmd.Parameters.Add(collInstParam);

                    OracleParameter elements = new OracleParameter("REFCURSOR", OracleDbType.RefCursor, ParameterDirection.Output);
                    cmd.Parameters.Add(elements);

                    try
                    {
                        // A failure is traced with the type code and name and then rethrown
                        // unchanged to the outer catch.
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Error | OracleTraceTag.UDT,
                            OracleTraceClassName.UDTCollectionType, OracleTraceFuncName.GetDataReaderFromLocator,
                            string.Format("Error in execute the query to get nested table elements using locator: " +
                            "TypeName={0}, Exception={1}", UDTTypeCode.ToString() + ":" + this.FullTypeName, ex.Message));

                        throw;
                    }

                    elementCount = (int)count.Value;
                    // With a count of 0 the block never opened :3, so no reader exists. Both
                    // callers, GetElementsFromReader and WriteElementsFromReader, accept a null
                    // reader.
                    if (elementCount == 0)
                        return null;

                    refCursor = (OracleRefCursor)elements.Value;

                    if (refCursor != null && !refCursor.IsNull)
                    {
                        elementsReader = refCursor.GetDataReader(false);
                    }

                    // The returned reader belongs to the caller. Both locator methods in this
                    // class dispose it in their own finally blocks, while the ref cursor and the
                    // command are disposed below.
                    return elementsReader;
                }
                finally
                {
                    if (refCursor != null)
                    {
                        refCursor.Dispose();
                    }
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                OracleException.HandleError(OracleTraceLevel.Private,
                    OracleTraceTag.Error, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetDataReaderFromLocator, ex);
                throw;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetDataReaderFromLocator, FullTypeName);
            }
        }

        /// <summary>
        /// Converts column index of the current row to the .NET type chosen by customTypeCode.
        /// Unsigned and signed-byte codes read a wider type and range-check it, and codes not
        /// listed fall back to GetValue. Nullable codes return the same boxed value as their plain
        /// ones, except for byte and char arrays, which are converted.
        /// </summary>
        internal object GetBuiltInElementFromReader(OracleDataReader elementsReader, CustomTypeCode customTypeCode, int index)
        {
            switch (customTypeCode)
            {
                case CustomTypeCode.Byte:
                case CustomTypeCode.ByteNullable:
                    return elementsReader.GetByte(index);
                case CustomTypeCode.SByte:
                case CustomTypeCode.SByteNullable:
                    // An sbyte is read as Int16 and bounds-checked; a stored 200 exceeds 127 and
                    // throws InvalidCastException instead of wrapping.
                    Int16 tempSByte = elementsReader.GetInt16(index);
                    if (tempSByte > SByte.MaxValue || tempSByte < SByte.MinValue)
                        throw new InvalidCastException();
                    return (sbyte)tempSByte;
                case CustomTypeCode.Bytes:
                case CustomTypeCode.BytesNullable:
                    // The raw bytes come from the OracleBinary value; the nullable code converts
                    // them to a nullable-byte array.
                    byte[] byteArr = elementsReader.GetOracleBinary(index).Value;
                    if (customTypeCode == CustomTypeCode.BytesNullable)
                        return UDTBuiltInType.ConvertBytesToNullableBytes(byteArr);
                    return byteArr;
                case CustomTypeCode.Chars:
                case CustomTypeCode.CharsNullable:
                    // A string element becomes a char array, or a nullable-char array for the
                    // nullable code.
                    char[] charArr = elementsReader.GetString(index).ToCharArray();
                    if (customTypeCode == CustomTypeCode.CharsNullable)
                        return UDTBuiltInType.ConvertCharsToNullableChars(charArr);
                    return charArr;
                case CustomTypeCode.DateTime:
                case CustomTypeCode.DateTimeNullable:
                    return elementsReader.GetDateTime(index);
                case CustomTypeCode.Decimal:
                case CustomTypeCode.DecimalNullable:
                    return elementsReader.GetDecimal(index);
                case CustomTypeCode.Double:
                case CustomTypeCode.DoubleNullable:
                    return elementsReader.GetDouble(index);
                case CustomTypeCode.Int16:
                case CustomTypeCode.Int16Nullable:
                    return elementsReader.GetInt16(index);
                case CustomTypeCode.UInt16:
                case CustomTypeCode.UInt16Nullable:
                    // UInt16 is read as Int32 so that negative or too-large stored values can be
                    // rejected; for example, 70000 exceeds 65535 and throws.
                    Int32 tempUShort = elementsReader.GetInt32(index);
                    if (tempUShort > UInt16.MaxValue || tempUShort < UInt16.MinValue)
                        throw new InvalidCastException();
                    return (UInt16)tempUShort;
                case CustomTypeCode.Int32:
                case CustomTypeCode.Int32Nullable:
                    return elementsReader.GetInt32(index);
                case CustomTypeCode.UInt32:
                case CustomTypeCode.UInt32Nullable:
                    // UInt32 is read as Int64 for the same range check against 0..4294967295.
                    Int64 tempUInt = elementsReader.GetInt64(index);
                    if (tempUInt > UInt32.MaxValue || tempUInt < UInt32.MinValue)
                        throw new InvalidCastException();
                    return (UInt32)tempUInt;
                case CustomTypeCode.Int64:
                case CustomTypeCode.Int64Nullable:
                    return elementsReader.GetInt64(index);
                case CustomTypeCode.UInt64:
                case CustomTypeCode.UInt64Nullable:
                    // UInt64 is read as Decimal because no signed integer type covers its full
                    // range.
                    Decimal tempUlong = elementsReader.GetDecimal(index);
                    if (tempUlong > UInt64.MaxValue || tempUlong < UInt64.MinValue)
                        throw new InvalidCastException();
                    return (UInt64)tempUlong;
                case CustomTypeCode.Single:
                case CustomTypeCode.SingleNullable:
                    return elementsReader.GetFloat(index);
                case CustomTypeCode.String:
                    return elementsReader.GetString(index);
                case CustomTypeCode.TimeSpan:
                case CustomTypeCode.TimeSpanNullable:
                    return elementsReader.GetTimeSpan(index);
                case CustomTypeCode.OracleBFile:
                    return elementsReader.GetOracleBFile(index);
                case CustomTypeCode.OracleBinary:
                    return elementsReader.GetOracleBinary(index);
                case CustomTypeCode.OracleBlob:
                    return elementsReader.GetOracleBlob(index);
                case CustomTypeCode.OracleClob:
                    return elementsReader.GetOracleClob(index);
                case CustomTypeCode.OracleDate:
                    return elementsReader.GetOracleDate(index);
                case CustomTypeCode.OracleDecimal:
                    return elementsReader.GetOracleDecimal(index);
                case CustomTypeCode.OracleIntervalDS:
                    return elementsReader.GetOracleIntervalDS(index);
                case CustomTypeCode.OracleIntervalYM:
                    return elementsReader.GetOracleIntervalYM(index);
                case CustomTypeCode.OracleRef:
                    return elementsReader.GetOracleRef(index);
                case CustomTypeCode.OracleString:
                    return elementsReader.GetOracleString(index);
                case CustomTypeCode.OracleTimeStamp:
                    return elementsReader.GetOracleTimeStamp(index);
                case CustomTypeCode.OracleTimeStampLTZ:
                    return elementsReader.GetOracleTimeStampLTZ(index);
                case CustomTypeCode.OracleTimeStampTZ:
                    return elementsReader.GetOracleTimeStampTZ(index);
                case CustomTypeCode.OracleXmlType:
                    return elementsReader.GetOracleXmlType(index);
                default:
                    // Codes without a case above, including Udt, get the reader's default value
                    // for the column.
                    return elementsReader.GetValue(index);
            }
        }

        /// <summary>
        /// Fills an array of exactly elementCount slots created by the factory, with a parallel
        /// status array. Rows are read in cursor order, the value is taken from ordinal 1, and a
        /// null value becomes the element type's null custom value with status Null. If the reader
        /// runs out early, the remaining slots keep their initial values.
        /// </summary>
        internal object GetElementsFromReader(OracleConnection conn,
                                            IOracleArrayTypeFactory arrayTypeFactory,
                                            OracleDataReader elementsReader, int elementCount,
                                            out OracleUdtStatus[] elemStatusArray)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetElementsFromReader, FullTypeName);
            try
            {
                UDTBasedType elementType = this.m_elementType;

                // The array and the status array are created before the early return, so an empty
                // or locator-less collection still yields arrays of the requested length.
                Array elements = arrayTypeFactory.CreateArray(elementCount);

                elemStatusArray = new OracleUdtStatus[elementCount];

                if (elementCount == 0 || elementsReader == null)
                    return elements;

                object element = null;
                bool hasRow = false;
                for (int i = 0; i < elementCount; i++)
                {
                    hasRow = false;
                    try
                    {
                        // Read is attempted once per expected element; the count comes from the
                        // separate COUNT query, not from the cursor.
                        hasRow = elementsReader.Read();
                    }
                    catch (Exception ex)
                    {
                        if (ex is OracleException)
                        {
                            // An OracleException numbered 1405 is treated as a fetched row, so the
                            // element is still processed; every other error is rethrown.
                            if (((OracleException)ex).Number == 1405)
                                hasRow = true;
                            else
                                throw ex;
                        }
                        else
                            throw ex;
                    }

                    if (!hasRow)
                        break;

                    // Ordinal 1 is the element value, since ordinal 0 is ROWNUM in both locator
                    // queries.
                    if (elementsReader.IsDBNull(1))
                    {
                        // A null element uses the element type's null custom value, which can
                        // itself be null.
                        element = elementType.GetNullCustomValue(conn);
                        elemStatusArray[i] = OracleUdtStatus.Null;
                    }
                    else
                    {
                        // Object elements are built as custom objects of the element's named type;
                        // XML and built-in elements go through the CustomTypeCode switch.
                        if (elementType.IsUDTType && !elementType.IsXmlType)
                        {
                            element = elementsReader.GetCustomObject(1, (UDTNamedType)elementType);
                        }
                        else
                        {
                            element = GetBuiltInElementFromReader(elementsReader, elementType.CustomTypeCode, 1);
                        }
                        if (element != null)
                        {
                            // A value that reports IsNull through INullable, such as a null Oracle
                            // type, gets status Null even though an object was returned.
                            if (element is INullable)
                            {
                                if (((INullable)element).IsNull)
                                    elemStatusArray[i] = OracleUdtStatus.Null;
                                else
                                    elemStatusArray[i] = OracleUdtStatus.NotNull;
                            }
                            else
                            {
                                elemStatusArray[i] = OracleUdtStatus.NotNull;
                            }
                        }
                        else
                        {
                            elemStatusArray[i] = OracleUdtStatus.Null;
                        }
                    }

                    // The element is stored at position i even when it is null, so the status
                    // array and the value array stay aligned.
                    elements.SetValue(element, i);
                }
                return elements;
            }
            catch (Exception ex)
            {
                OracleException.HandleError(OracleTraceLevel.Private,
                    OracleTraceTag.Error, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetElementsFromReader, ex);
                throw;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetElementsFromReader, FullTypeName);
            }
        }

        /// <summary>
        /// Same outcome as GetValue, but for a locator image. It reads m_customTypeFactory directly
        /// without describing the custom type first, so that field must already be set. When
        /// CreateObject returns null, null is returned without an error.
        /// </summary>
        internal object GetValueFromLocator(OracleConnection conn, UDTPickleCollectionLocatorInst udtInst, bool bFromCollectionInst,
            out OracleUdtStatus[] elemStatusArray)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetValueFromLocator, FullTypeName);

            try
            {
                UDTPickleCollectionLocatorInst collInst = udtInst;

                // When the factory is not an IOracleCustomTypeFactory, it is cast to
                // IOracleArrayTypeFactory below; any other factory type makes that cast throw.
                if (m_customTypeFactory is IOracleCustomTypeFactory && !bFromCollectionInst)
                {
                    IOracleCustomType customObj = ((IOracleCustomTypeFactory)m_customTypeFactory).CreateObject();
                    if (customObj != null)
                    {
                        // This gives user an object of the IOracleCustomType type
                        customObj.ToCustomObject(conn, collInst);
                    }

                    // In the custom-object case no per-element statuses are produced.
                    elemStatusArray = null;
                    return customObj;
                }
                else
                {
                    // elementCount comes from the locator query and sizes the result array even
                    // when the reader is null.
                    int elementCount = 0;
                    OracleDataReader elementsReader = GetDataReaderFromLocator(conn, udtInst, out elementCount);
                    try
                    {
                        return GetElementsFromReader(conn, (IOracleArrayTypeFactory)m_customTypeFactory, elementsReader,
                            elementCount, out elemStatusArray);
                    }
                    finally
                    {
                        // The reader from GetDataReaderFromLocator is disposed here whether or not
                        // the conversion succeeds.
                        if (elementsReader != null)
                        {
                            elementsReader.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OracleException.HandleError(OracleTraceLevel.Private,
                    OracleTraceTag.Error, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetValueFromLocator, ex);
                throw;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.GetValueFromLocator, FullTypeName);
            }

        }
        #endregion

        #region WriteJson methods
        /// <summary>
        /// Writes one column of the current row as a JSON value chosen by the element's UDT type
        /// code. Database NULL becomes a JSON null, and type codes without a case write nothing.
        /// </summary>
        internal void WriteBuiltInElementFromReader(OracleDataReader elementsReader, Utf8JsonWriter writer,
            UDTBasedType udtType, int index)
        {
            if (elementsReader.IsDBNull(index))
            {
                writer.WriteNullValue();
                return;
            }

            UDTDbType typecode = udtType.UDTTypeCode;

            switch (typecode)
            {
                case UDTDbType.BFile:
                    // Binary values are written as hex pairs joined by hyphens by
                    // BitConverter.ToString; for example, bytes 0x0A, 0xFF become "0A-FF". Null or
                    // empty arrays become JSON null.
                    byte[] bytes = (byte[])elementsReader.GetValue(index);
                    if (bytes == null || bytes.Length == 0)
                        writer.WriteNullValue();
                    else
                        writer.WriteStringValue(BitConverter.ToString(bytes));
                    break;

                case UDTDbType.BinaryDouble:
                case UDTDbType.Double:
                    writer.WriteNumberValue(elementsReader.GetDouble(index));
                    break;

                case UDTDbType.BinaryFloat:
                case UDTDbType.Float:
                    writer.WriteNumberValue(elementsReader.GetFloat(index));
                    break;

                case UDTDbType.Blob:
                case UDTDbType.LongRaw:
                case UDTDbType.Raw:
                    byte[] bbytes = (byte[])elementsReader.GetValue(index);
                    if (bbytes == null || bbytes.Length == 0)
                        writer.WriteNullValue();
                    else
                        writer.WriteStringValue(BitConverter.ToString(bbytes));
                    break;

                case UDTDbType.Byte:
                    writer.WriteNumberValue(elementsReader.GetByte(index));
                    break;

                case UDTDbType.Char:
                case UDTDbType.Clob:
                case UDTDbType.Long:
                case UDTDbType.NClob:
                case UDTDbType.NChar:
                case UDTDbType.NVarchar2:
                case UDTDbType.Varchar2:
                case UDTDbType.XmlType:
                case UDTDbType.Ref:
                    writer.WriteStringValue(elementsReader.GetString(index));
                    break;

                case UDTDbType.Date:
                case UDTDbType.TimeStamp:
                case UDTDbType.TimeStampLTZ:
                case UDTDbType.TimeStampTZ:
                    // Every date and timestamp kind is read as DateTime; Utf8JsonWriter writes it
                    // as an ISO 8601 string.
                    writer.WriteStringValue(elementsReader.GetDateTime(index));
                    break;

                case UDTDbType.Int16:
                    writer.WriteNumberValue(elementsReader.GetInt16(index));
                    break;

                case UDTDbType.Int32:
                    writer.WriteNumberValue(elementsReader.GetInt32(index));
                    break;

                case UDTDbType.Int64:
                    writer.WriteNumberValue(elementsReader.GetInt64(index));
                    break;

                case UDTDbType.IntervalDS:
                    // Day-to-second intervals are written as TimeSpan text, for example
                    // "1.02:03:04", while year-to-month intervals are written as an Int64 number.
                    writer.WriteStringValue(elementsReader.GetTimeSpan(index).ToString());
                    break;

                case UDTDbType.IntervalYM:
                    writer.WriteNumberValue(elementsReader.GetInt64(index));
                    break;

                case UDTDbType.Number:
                case UDTDbType.Numeric:
                    // The cast requires NUMBER and NUMERIC element types to be UDTNumberType,
                    // whose precision and scale pick the reader method.
                    UDTNumberType numty = (UDTNumberType)udtType;
                    int scale = numty.m_scale;
                    int precision = numty.m_precision;
                    // Integer-valued numbers (scale ≤ 0) with fewer than 10 digits use Int32 and
                    // fewer than 19 use Int64; for example, NUMBER(9,0) gives Int32 and
                    // NUMBER(12,-2) has 14 digits and gives Int64. Otherwise precision below 8
                    // within the listed scale bounds uses float (NUMBER(5,2)), precision below 16
                    // uses double (NUMBER(10,2)), and anything wider uses decimal (NUMBER(20,2)).
                    if (scale <= 0 && precision - scale < 10)
                        writer.WriteNumberValue(elementsReader.GetInt32(index));
                    else if (scale <= 0 && precision - scale < 19)
                        writer.WriteNumberValue(elementsReader.GetInt64(index));
                    else if (precision < 8
                        && (scale <= 0 && precision - scale <= 38
                        || scale > 0 && scale <= 44))
                        writer.WriteNumberValue(elementsReader.GetFloat(index));
                    else if (precision < 16)
                        writer.WriteNumberValue(elementsReader.GetDouble(index));
                    else
                        writer.WriteNumberValue(elementsReader.GetDecimal(index));
                    break;
            }
        }

        /// <summary>
        /// Writes up to elementCount values from ordinal 1 of the reader. When there are no
        /// elements or no reader it writes an empty JSON array itself; otherwise it writes only the
        /// values, so the enclosing array must come from the caller.
        /// </summary>
        internal void WriteElementsFromReader(OracleConnection conn,
                                            Utf8JsonWriter writer,
                                            OracleDataReader elementsReader, int elementCount)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.WriteElementsFromReader, FullTypeName);
            try
            {
                UDTBasedType elementType = this.m_elementType;

                // This early exit emits [] because no value loop runs.
                if (elementCount == 0 || elementsReader == null)
                {
                    writer.WriteStartArray();
                    writer.WriteEndArray();
                    return;
                }

                bool hasRow = false;

                for (int i = 0; i < elementCount; i++)
                {
                    hasRow = false;
                    try
                    {
                        hasRow = elementsReader.Read();
                    }
                    catch (Exception ex)
                    {
                        if (ex is OracleException)
                        {
                            if (((OracleException)ex).Number == 1405)
                                hasRow = true;
                            else
                                throw ex;
                        }
                        else
                            throw ex;
                    }

                    if (!hasRow)
                        break;

                    // Null elements are kept in place as JSON null, so positions match the
                    // collection's order.
                    if (elementsReader.IsDBNull(1))
                    {
                        writer.WriteNullValue();
                    }
                    else
                    {
                        if (elementType.IsUDTType && !elementType.IsXmlType)
                        {
                            // Object elements are written as their JSON text embedded in a string
                            // value, not as nested JSON objects.
                            writer.WriteStringValue(elementsReader.GetUDTJsonString(1));
                        }
                        else
                        {
                            // Built-in elements are written according to the element's UDT type
                            // code, not the CustomTypeCode used by GetBuiltInElementFromReader.
                            WriteBuiltInElementFromReader(elementsReader, writer, elementType, 1);
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                OracleException.HandleError(OracleTraceLevel.Private,
                    OracleTraceTag.Error, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.WriteElementsFromReader, ex);
                throw;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.WriteElementsFromReader, FullTypeName);
            }
        }

        /// <summary>
        /// Fetches the elements through the locator query and writes them as JSON, disposing the
        /// reader afterwards on every path. It adds no array start or end of its own.
        /// </summary>
        internal void WriteJsonFromLocator(OracleConnection conn, Utf8JsonWriter writer,
            UDTPickleCollectionLocatorInst udtInst)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Entry | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.WriteJsonFromLocator, FullTypeName);

            try
            {
                OracleDataReader elementsReader = null;
                try
                {
                    int elementCount = 0;
                    elementsReader = GetDataReaderFromLocator(conn, udtInst, out elementCount);
                    this.WriteElementsFromReader(conn, writer, elementsReader, elementCount);
                }
                finally
                {
                    if (elementsReader != null)
                    {
                        elementsReader.Dispose();
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                OracleException.HandleError(OracleTraceLevel.Private,
                    OracleTraceTag.Error, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.WriteJsonFromLocator, ex);
                throw;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Exit | OracleTraceTag.UDT, OracleTraceClassName.UDTCollectionType,
                    OracleTraceFuncName.WriteJsonFromLocator, FullTypeName);
            }

        }

        /// <summary>
        /// Writes the collection as a JSON array property called name; the instance writes the
        /// elements between the array start and end.
        /// </summary>
        internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, string name, IUDTPickleInst udtInst)
        {
            UDTPickleCollectionInst collInst = (UDTPickleCollectionInst)udtInst;

            // When HasMetaData is true, the type's metadata is requested through the connection
            // before the elements are written.
            if (this.HasMetaData)
            {
                conn.GetUDTTypeMetaData(this);
            }

            writer.WriteStartArray(name);
            collInst.WriteUnpickleElements(conn, writer);
            writer.WriteEndArray();
        }

        /// <summary>
        /// Same as the named overload, but writes an unnamed array, as needed for array elements or
        /// a top-level value.
        /// </summary>
        internal override void WriteJson(OracleConnection conn, Utf8JsonWriter writer, IUDTPickleInst udtInst)
        {
            UDTPickleCollectionInst collInst = (UDTPickleCollectionInst)udtInst;

            if (this.HasMetaData)
            {
                conn.GetUDTTypeMetaData(this);

            }

            writer.WriteStartArray();
            collInst.WriteUnpickleElements(conn, writer);
            writer.WriteEndArray();
        }
        #endregion

        #region IsNullCustomValue
        /// <summary>
        /// Returns true when the base class reports null, and otherwise for an IOracleCustomType
        /// that reports IsNull through INullable. Arrays and other custom objects are never null
        /// here. Any other value throws ArgumentException naming its type, so this also serves as a
        /// type check for CreateAttrInstance.
        /// </summary>
        internal override bool IsNullCustomValue(OracleConnection conn, int attrIndex, object value, object udtStatusArray)
        {
            if (base.IsNullCustomValue(conn, attrIndex, value, udtStatusArray))
                return true;

            if (value is IOracleCustomType)
            {
                if (value is INullable)
                    return ((INullable)value).IsNull;
                return false;
            }

            if (value is Array)
                return false;

            throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(
                50073, "'" + value.GetType().FullName + "'",
                "'" + FullTypeName + "'"));
        }
        #endregion

        #region PopulateElements
        /// <summary>
        /// Converts a .NET array into per-element instances through the element type, at the same
        /// indexes. Each index and the status array are passed along, so the element type can use
        /// the status at i. An empty array gives a zero-length result.
        /// </summary>
        internal IUDTCustomInst[] PopulateElements(OracleConnection conn, Array elements, OracleUdtStatus[] elemStatusArray)
        {
            // Only dimension 0 is read, and GetValue(i) assumes a one-dimensional array that
            // starts at index 0.
            int numElements = elements.GetLength(0); //always 1-dimentional
            if (numElements > 0)
            {
                IUDTCustomInst[] elementInstances = new IUDTCustomInst[numElements];
                object element = null;
                for (int i = 0; i < numElements; i++)
                {
                    element = elements.GetValue(i);
                    // Null is decided by the element type, so a status entry can make a non-null
                    // value count as null.
                    if (!m_elementType.IsNullCustomValue(conn, i, element, elemStatusArray))
                    {
                        elementInstances[i] =
                            m_elementType.CreateAttrInstance(conn, i, element, elemStatusArray);
                    }
                    else
                    {
                        // Null slots still get an instance, so the result has no null entries for
                        // Pickle to handle.
                        elementInstances[i] = m_elementType.CreateNullCustomInstance();
                    }
                }
                return elementInstances;
            }
            else
            {
                return new IUDTCustomInst[0];
            }
        }
        #endregion

        #region CreateCollectionInstance
        /// <summary>
        /// Builds a collection instance from a .NET array. The custom type is described first, so
        /// that element conversion in SetElements uses the element's CustomTypeCode.
        /// </summary>
        internal UDTCollectionInst CreateCollectionInstance(OracleConnection conn,
                                                            Array elements,
                                                            OracleUdtStatus[] elementStatusArray)
        {
            this.DescribeCustomType(conn);

            UDTCollectionInst collInst = new UDTCollectionInst(this);

            // SetElements receives the status array unchanged, which may be null.
            collInst.SetElements(conn, elements, elementStatusArray);

            return collInst;
        }
        #endregion

        #endregion
    }
}
