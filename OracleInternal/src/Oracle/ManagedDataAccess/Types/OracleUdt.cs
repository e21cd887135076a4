/*
 * Provides static helpers that test, read and write the attributes of Oracle UDT instances and map
 * .NET custom types to database UDT names and factories. The public IsDBNull, GetValue and
 * SetValue overloads check their arguments and turn an attribute name into an index. They then
 * call IsAttributeNull, GetData or SetData, which branch on whether the type is an object or a
 * collection; every failure goes through OracleException.HandleError and is rethrown. GetUdtName
 * and GetFactory look up custom-type mappings that SetCustomTypeMappings loads once. Their results
 * are cached in static tables guarded by s_lockObj. GetAllReferencedAssemblies walks loaded and
 * referenced assemblies, skipping the prefixes that the static constructor places in the exclusion
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using OracleInternal;
using OracleInternal.UDT.Types;
using OracleInternal.UDT.Common;
using OracleInternal.Common;
using Oracle.ManagedDataAccess.Client;
using System.Collections.Specialized;

namespace Oracle.ManagedDataAccess.Types
{
  /// <summary>
  /// Every member is static, so the caches and the exclusion list are shared by all callers on all
  /// threads; the static constructor fills the exclusion list before any member can run.
  /// </summary>
  internal class OracleUdt
  {
    /// <summary>
    /// Argument checks run before the try, so ArgumentNullException for con and ArgumentException
    /// for udt reach the caller without passing through HandleError; any error from the lookup
    /// itself is passed to HandleError and then rethrown unchanged.
    /// </summary>
    public static bool IsDBNull(OracleConnection con, Object udt, int attrIndex)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.IsDBNull,
                    new string[] { "Attribute[{0}]", attrIndex.ToString() });

      if (con == null)
        throw new ArgumentNullException("con");

      if (udt == null)
        throw new ArgumentException("udt");

      // Starts as true so the finally trace has a value to print; if IsAttributeNull throws, the
      // output trace reports true for the failed call.
      bool value = true;

      try
      {
        value = OracleUdt.IsAttributeNull(con, udt, attrIndex);
        return value;
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.IsDBNull, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.OutputParams,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.IsDBNull,
                    new string[] { "Attribute[{0}] = {1}", attrIndex.ToString(), value.ToString() });
      }

    }

    /// <summary>
    /// For an object-typed instance the name is turned into an index through the type's
    /// GetAttributeIndex; for any other kind the name is ignored and index 0 is used, which is the
    /// only index IsAttributeNull accepts for a collection.
    /// </summary>
    public static bool IsDBNull(
      OracleConnection con,
      Object udt,
      string attrName)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.IsDBNull,
                    new string[] { "Attribute[{0}]", attrName });

      if (con == null)
        throw new ArgumentNullException("con");

      if (udt == null)
        throw new ArgumentException("udt");

      bool value = true;

      try
      {
        int attrIndex = 0;

        // The cast to IUDTPickleInst is inside the try, so an argument that does not implement it
        // fails with InvalidCastException that is traced by HandleError and rethrown.
        if (((IUDTPickleInst)udt).UDTDbType == UDTDbType.Object)
        {
          // A null or empty name gives ArgumentNullException, and a name the type does not know
          // gives a negative index and then ArgumentException; both are raised inside the try and
          // are traced as errors before they propagate.
          if (string.IsNullOrEmpty(attrName))
            throw new ArgumentNullException("attrName");

          attrIndex = ((UDTObjectType)((IUDTPickleInst)udt).UDTType).GetAttributeIndex(con, attrName);

          // Validate index
          if (attrIndex < 0)
            throw new ArgumentException("attrName");
        }
        // value is only overwritten once the lookup has succeeded, so the finally trace shows the
        // real result only on the success path.
        value = OracleUdt.IsAttributeNull(con, udt, attrIndex);
        return value;
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.GetValue, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                      OracleTraceTag.OutputParams,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.IsDBNull,
                      new string[] { "Attribute[{0}] = {1}", attrName, value.ToString() });
      }

    }

    /// <summary>
    /// attrIndex is not range-checked here; it reaches GetAttributeValue unchanged for an object,
    /// while for a collection GetData returns all elements and the index is not passed on. The
    /// status outputs are discarded by the three-argument GetData.
    /// </summary>
    public static object GetValue(OracleConnection con, object udt, int attrIndex)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.GetValue);

      // Validate connection
      if (con == null)
        throw new ArgumentNullException("con");

      // Validate Pickle instance
      if (udt == null)
        throw new ArgumentException("udt");

      // Get value
      try
      {
        // Returning from inside the try still runs the finally block, so the output trace is
        // written for both success and failure.
        return OracleUdt.GetData(con, udt, attrIndex);
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.GetValue, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                      OracleTraceTag.OutputParams,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.GetValue);
      }

    }

    /// <summary>
    /// Returns the same value as the plain overload and also hands back the per-element status
    /// array from GetData; the overall dataStatus that GetData produces is dropped.
    /// </summary>
    public static object GetValue(
      OracleConnection con,
      object udt,
      int attrIndex,
      out object statusArray)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.GetValue);

      // Validate connection
      if (con == null)
        throw new ArgumentNullException("con");

      // Validate Pickle instance
      if (udt == null)
        throw new ArgumentException("udt");

      // Get value
      try
      {
        OracleUdtStatus dataStatus;
        OracleUdtStatus[] elemArrayStatus;
        // GetData sets elemArrayStatus to null before it branches, and the instance call may then
        // set it, so statusArray can legitimately come back null.
        object attrValue = OracleUdt.GetData(con, udt, attrIndex,
                                            out dataStatus, out elemArrayStatus);
        // statusArray is only assigned on the success path; when GetData throws, the method exits
        // by exception and the caller never reads it.
        statusArray = elemArrayStatus;
        return attrValue;
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.GetValue, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                      OracleTraceTag.OutputParams,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.GetValue);
      }

    }

    /// <summary>
    /// Combines the name-to-index resolution used by IsDBNull with the plain read; only
    /// object-typed instances need a valid name.
    /// </summary>
    public static object GetValue(
      OracleConnection con,
      object udt,
      string attrName)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.GetValue);

      // Validate connection
      if (con == null)
        throw new ArgumentNullException("con");

      // Validate Pickle instance
      if (udt == null)
        throw new ArgumentException("udt");

      // Get value
      try
      {
        int attrIndex = 0;

        // The name is validated only for object types, so a null or empty name is accepted for a
        // collection and maps to index 0.
        if (((IUDTPickleInst)udt).UDTDbType == UDTDbType.Object)
        {
          if (string.IsNullOrEmpty(attrName))
            throw new ArgumentNullException("attrName");

          attrIndex = ((UDTObjectType)((IUDTPickleInst)udt).UDTType).GetAttributeIndex(con, attrName);

          // Validate index
          if (attrIndex < 0)
            throw new ArgumentException("attrName");
        }
        return OracleUdt.GetData(con, udt, attrIndex);
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.GetValue, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                      OracleTraceTag.OutputParams,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.GetValue);
      }

    }

    /// <summary>
    /// Resolves the name as the other name-based overloads do, then reads the value with its
    /// element status array.
    /// </summary>
    public static object GetValue(
      OracleConnection con,
      object udt,
      string attrName,
      out object statusArray)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.GetValue);

      // Validate connection
      if (con == null)
        throw new ArgumentNullException("con");

      // Validate Pickle instance
      if (udt == null)
        throw new ArgumentException("udt");

      // Get value
      try
      {
        int attrIndex = 0;

        if (((IUDTPickleInst)udt).UDTDbType == UDTDbType.Object)
        {
          if (string.IsNullOrEmpty(attrName))
            throw new ArgumentNullException("attrName");

          attrIndex = ((UDTObjectType)((IUDTPickleInst)udt).UDTType).GetAttributeIndex(con, attrName);

          // Validate index
          if (attrIndex < 0)
            throw new ArgumentException("attrName");
        }

        // The status variables are used only after the name has been resolved, so a bad name fails
        // before any data is read from the instance.
        OracleUdtStatus dataStatus;
        OracleUdtStatus[] elemArrayStatus;
        object attrValue = OracleUdt.GetData(con, udt, attrIndex,
                                            out dataStatus, out elemArrayStatus);
        statusArray = elemArrayStatus;
        return attrValue;
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.GetValue, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                      OracleTraceTag.OutputParams,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.GetValue);
      }

    }

    /// <summary>
    /// A negative index is rejected before the try, so that ArgumentException is not traced through
    /// HandleError; statusArray is handed unchanged to SetData, which passes it to the object or
    /// collection setter.
    /// </summary>
    public static void SetValue(
      OracleConnection con,
      Object udt,
      int attrIndex,
      object value,
      object statusArray)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.SetValue);

      // Validate connection
      if (con == null)
        throw new ArgumentNullException("con");

      // Validate Pickle instance
      if (udt == null)
        throw new ArgumentException("udt");

      if (attrIndex < 0)
        throw new ArgumentException("attrIndex");

      // Set value
      try
      {
        // Returns only after SetData completes; any exception from the instance setter is traced
        // by HandleError and rethrown.
        OracleUdt.SetData(con, udt, attrIndex, value, statusArray);
        return;
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.SetValue, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                      OracleTraceTag.OutputParams,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.SetValue);
      }

    }

    /// <summary>
    /// The setters cast udt to IUDTCustomInst, whereas the getters cast to IUDTPickleInst, so an
    /// instance passed here must implement the custom-instance interface.
    /// </summary>
    public static void SetValue(
      OracleConnection con,
      Object udt,
      string attrName,
      object value)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.SetValue);

      // Validate connection
      if (con == null)
        throw new ArgumentNullException("con");

      // Validate Pickle instance
      if (udt == null)
        throw new ArgumentException("udt");

      // Set value
      try
      {
        int attrIndex = 0;

        // Only object types need a name; for a collection the name is ignored and index 0 is
        // passed, which SetData requires for arrays.
        if (((IUDTCustomInst)udt).UDTDbType == UDTDbType.Object)
        {
          if (string.IsNullOrEmpty(attrName))
            throw new ArgumentNullException("attrName");

          attrIndex = ((UDTObjectType)((IUDTCustomInst)udt).UDTType).GetAttributeIndex(con, attrName);

          // Validate index
          if (attrIndex < 0)
            throw new ArgumentException("attrName");
        }
        // Passing null as the status means the setters receive no per-attribute or per-element
        // status with the value.
        OracleUdt.SetData(con, udt, attrIndex, value, null);
        return;
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.SetValue, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                      OracleTraceTag.OutputParams,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.SetValue);
      }

    }

    /// <summary>
    /// Same checks as the index overload that takes a status, but SetData receives null as the
    /// status.
    /// </summary>
    public static void SetValue(
      OracleConnection con,
      object udt,
      int attrIndex,
      object value)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.SetValue);

      // Validate connection
      if (con == null)
        throw new ArgumentNullException("con");

      // Validate Pickle instance
      if (udt == null)
        throw new ArgumentException("udt");

      // Checked outside the try, like the other index-based setter, so the caller sees a plain
      // ArgumentException.
      if (attrIndex < 0)
        throw new ArgumentException("attrIndex");

      // Set value
      try
      {
        OracleUdt.SetData(con, udt, attrIndex, value, null);
        return;
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.SetValue, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                      OracleTraceTag.OutputParams,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.SetValue);
      }
    }

    /// <summary>
    /// Name-based setter that forwards a caller-supplied status to SetData along with the value.
    /// </summary>
    public static void SetValue(
      OracleConnection con,
      object udt,
      string attrName,
      object value,
      object statusArray)
    {
      if (ProviderConfig.m_bTraceLevelPublic)
        Trace.Write(OracleTraceLevel.Public,
                    OracleTraceTag.Result,
                    OracleTraceClassName.OracleUdt,
                    OracleTraceFuncName.SetValue);

      // Validate connection
      if (con == null)
        throw new ArgumentNullException("con");

      // Validate Pickle instance
      if (udt == null)
        throw new ArgumentException("udt");

      // Set value
      try
      {
        int attrIndex = 0;

        // Same resolution rule as the other setters: name lookup only for object types, index 0
        // otherwise.
        if (((IUDTCustomInst)udt).UDTDbType == UDTDbType.Object)
        {
          if (string.IsNullOrEmpty(attrName))
            throw new ArgumentNullException("attrName");

          attrIndex = ((UDTObjectType)((IUDTCustomInst)udt).UDTType).GetAttributeIndex(con, attrName);

          // Validate index
          if (attrIndex < 0)
            throw new ArgumentException("attrName");
        }
        OracleUdt.SetData(con, udt, attrIndex, value, statusArray);
        return;
      }
      catch (Exception e)
      {
        OracleException.HandleError(OracleTraceLevel.Public,
          OracleTraceTag.Error, OracleTraceClassName.OracleUdt,
          OracleTraceFuncName.SetValue, e, null);

        throw;
      }
      finally
      {
        if (ProviderConfig.m_bTraceLevelPublic)
          Trace.Write(OracleTraceLevel.Public,
                      OracleTraceTag.OutputParams,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.SetValue);
      }

    }

    // Checks whether an attribute (object) or the collection itself (array) is null
    private static bool IsAttributeNull(OracleConnection conn, object udt, int attrIndex)
    {
      // The branch is chosen from the UDTTypeCode of the instance's type rather than from the
      // UDTDbType checked by the public overloads.
      UDTNamedType udtType = (UDTNamedType)((IUDTPickleInst)udt).UDTType;

      // For an object the instance itself answers whether the attribute at attrIndex is null; the
      // index is not range-checked here.
      if (udtType.UDTTypeCode == UDTDbType.Object)
        return ((UDTPickleObjectInst)udt).IsAttributeNull(conn, attrIndex);

      if (udtType.UDTTypeCode == UDTDbType.Array)
      {
        // Collections only have a single "attribute"
        if (attrIndex != 0)
          throw new ArgumentOutOfRangeException("attrIndex");

        // For a collection the answer is whether the whole collection is null, not whether any
        // element is.
        return ((UDTPickleCollectionInst)udt).IsNull;
      }

      // Any type code other than object or array reaches this throw, which uses the type's full
      // name in the error.
      throw OracleUdt.CreateInvalidUdtTypeException(udtType.FullTypeName);
    }

    // Reads an attribute value (object) or the elements (array) along with their status
    private static object GetData(
      OracleConnection conn,
      object udt,
      int attrIndex,
      out OracleUdtStatus dataStatus,
      out OracleUdtStatus[] elemArrayStatus)
    {
      // Both successful branches overwrite elemArrayStatus through the callee's out parameter; the
      // preset only fixes its value before the branch runs.
      elemArrayStatus = null;
      object attrValue = null;
      UDTNamedType udtType = (UDTNamedType)((IUDTPickleInst)udt).UDTType;

      if (udtType.UDTTypeCode == UDTDbType.Object)
      {
        UDTPickleObjectInst objectInst = (UDTPickleObjectInst)udt;
        // The object instance produces the value together with its status and any element status
        // array for attrIndex.
        attrValue = objectInst.GetAttributeValue(conn, attrIndex, out dataStatus, out elemArrayStatus);
      }
      else if (udtType.UDTTypeCode == UDTDbType.Array)
      {
        // For a collection the whole element set is returned with its statuses, and attrIndex is
        // not passed to GetElements.
        attrValue = ((UDTPickleCollectionInst)udt).GetElements(conn, out dataStatus, out elemArrayStatus);
      }
      else
      {
        throw OracleUdt.CreateInvalidUdtTypeException(udtType.FullTypeName);
      }
      return attrValue;
    }

    /// <summary>
    /// Convenience form for callers that need only the value; it discards both status outputs.
    /// </summary>
    private static object GetData(OracleConnection conn, object udt, int attrIndex)
    {
      OracleUdtStatus dataStatus;
      OracleUdtStatus[] elemArrayStatus;
      return OracleUdt.GetData(conn, udt, attrIndex, out dataStatus, out elemArrayStatus);
    }

    // Writes an attribute value (object) or the whole collection (array)
    private static void SetData(
      OracleConnection conn,
      object udt,
      int attrIndex,
      object attrValue,
      object udtStatus)
    {
      // The type kind is read from the instance's UDTDbType, and the concrete class is then cast
      // to UDTObjectInst or UDTCollectionInst to write.
      IUDTCustomInst customInst = (IUDTCustomInst)udt;

      if (customInst.UDTDbType == UDTDbType.Object)
      {
        ((UDTObjectInst)udt).SetAttributeValue(conn, attrIndex, attrValue, udtStatus);
        return;
      }

      // A collection is written as one unit, so any index other than 0 throws
      // ArgumentOutOfRangeException before SetCollection is called.
      if (customInst.UDTDbType == UDTDbType.Array)
      {
        // Collections only have a single "attribute"
        if (attrIndex != 0)
          throw new ArgumentOutOfRangeException("attrIndex");

        ((UDTCollectionInst)udt).SetCollection(conn, attrValue, udtStatus);
        return;
      }

      // An instance that is neither an object nor a collection gets the same invalid-type
      // exception as the read paths.
      throw OracleUdt.CreateInvalidUdtTypeException(customInst.UDTType.FullTypeName);
    }

    // Traces and builds the error for a UDT that is neither an object nor a collection
    private static OracleException CreateInvalidUdtTypeException(string fullTypeName)
    {
      // This trace is written without checking the ProviderConfig trace-level flags that guard the
      // other traces in this class.
      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Warning,
        OracleTraceClassName.OracleUdt,
        OracleTraceFuncName.GetData,
        string.Format("TypeName={0}, Error={1}", fullTypeName, InvalidUdtTypeError.ToString()));

      // The message argument joins the error number and the type name; for a type named HR.EMP_T
      // it is "(-7350) HR.EMP_T". The result is returned, not thrown, so each caller writes throw
      // itself.
      return new OracleException(InvalidUdtTypeError,
        OracleTraceClassName.OracleUdt.ToString(),
        OracleTraceFuncName.GetData.ToString(),
        OracleStringResourceManager.GetErrorMesg(InvalidUdtTypeMessage,
          new string[] { string.Format("({0}) {1}", InvalidUdtTypeError, fullTypeName) }),
        -1);
    }

    /// <summary>
    /// One lock object guards the custom-type dictionary, the one-time load of the mapping table
    /// and the creation of factories.
    /// </summary>
    protected static object s_lockObj = new object();
    /// <summary>
    /// Keys have the form dataSource='DS' customTypeName='Full.Type.Name' with the data source
    /// upper-cased; values are the UDT full type names. A plain Dictionary is used, so every access
    /// in GetUdtName is done under s_lockObj.
    /// </summary>
    internal static Dictionary<string, string> s_mapCustomTypeNameToUdtName =
      new Dictionary<string, string>();

    /// <summary>
    /// Stays null until SetCustomTypeMappings fills it from configuration. Each value is read as a
    /// NameValueCollection with factoryName, dataSource, schemaName and typeName entries, and
    /// lookups in GetFactory use the keys as full strings.
    /// </summary>
    internal static Hashtable s_mapUdtNameToMappingObj;

    //Maps UDTName to factory instance - This is a thread-safe collection
    //It is accessed without the use of a lock
    //Making it thread-safe because factory instance objects are assumed 
    // to be not thread-safe.
    internal static Hashtable s_mapUdtNameToFactory = new Hashtable();

    // Common customTypeName key
    internal const string CustomTypeName = "customTypeName";

    // Error numbers used by the UDT accessors
    private const int InvalidUdtTypeError = -7350;
    /// <summary>
    /// Message resource id for the invalid UDT type error built by CreateInvalidUdtTypeException.
    /// </summary>
    private const int InvalidUdtTypeMessage = 50087;
    /// <summary>
    /// Message resource id for the error raised when a custom type or UDT has no registered
    /// mapping.
    /// </summary>
    private const int CustomTypeNotRegisteredMessage = 50071;

    // Logic for excluding assemblies to search for Custom Types
    internal static List<String> s_ODPExcludedAssembliesList = null;

    /// <summary>
    /// Runs before first use of the class, so s_ODPExcludedAssembliesList is populated before
    /// IsExcludedAssembly can be called.
    /// </summary>
    static OracleUdt()
    {
      OracleUdt2();
    }

    // Get Custom Type Name base on the Source
    // It will first get the UDT Name from the Custom Type Name against the datasource in the current context.
    // If it cannot get the UDT Name above, it will try to get the UDT Name from the Custom Type Name against None dataasource
    // instead.
    internal static string GetUdtName(string customTypeName, string dataSource)
    {
      string typeName = null;
      // Only the data source is upper-cased, so matching on it ignores case, while customTypeName
      // must match exactly; a null dataSource throws NullReferenceException here, before any lock
      // is taken.
      dataSource = dataSource.ToUpper();

      // For data source orcl and type My.Emp, the key is dataSource='ORCL'
      // customTypeName='My.Emp'.
      string dsCustomTypeQN = "dataSource='"
                              + dataSource + "' " + CustomTypeName + "='" + customTypeName + "'";

      // This check reads the plain Dictionary under the lock; the lookup is repeated inside the
      // lock before anything is built.
      bool isCached;
      lock (s_lockObj)
      {
        isCached = s_mapCustomTypeNameToUdtName.TryGetValue(dsCustomTypeQN, out typeName);
      }
      if (!isCached)
      {
        //When dataasource + customTypeName is not founded 
        lock (s_lockObj)
        {
          // Checked again under the second lock because another thread may have cached this key
          // between the two locked sections.
          if (s_mapCustomTypeNameToUdtName.ContainsKey(dsCustomTypeQN))
          {
            typeName = s_mapCustomTypeNameToUdtName[dsCustomTypeQN];
          }
          if (typeName == null)
          {
            if (s_mapUdtNameToMappingObj == null)
            {
              // Loaded lazily while this thread already holds s_lockObj; SetCustomTypeMappings
              // locks the same object again, which a Monitor allows for the owning thread.
              SetCustomTypeMappings();
            }
            IDictionaryEnumerator udtNameToMappingObjEnu = s_mapUdtNameToMappingObj.GetEnumerator();
            // The search makes two passes over the mappings: first over entries whose data source
            // equals the requested one, then over entries with no data source.
            bool isQualified = true;
            bool isFound = false;
            bool hasNext = udtNameToMappingObjEnu.MoveNext();
            while (hasNext && !isFound)
            {
              string mappingHashNameQualified = (string)((DictionaryEntry)udtNameToMappingObjEnu.Current).Key;
              NameValueCollection aNVC =
                (NameValueCollection)((DictionaryEntry)udtNameToMappingObjEnu.Current).Value;
              // Each mapping names a factory type; the .NET type it produces is only known after
              // the factory has been created and asked for an object.
              string factoryName = aNVC["factoryName"];

              string mappingDataSource = aNVC["dataSource"];
              if (mappingDataSource != null)
                mappingDataSource = mappingDataSource.ToUpper();

              // In the first pass only entries with the same upper-cased data source qualify; in
              // the second pass only entries whose dataSource is null or empty qualify.
              if ((isQualified && mappingDataSource == dataSource)
                    || (!isQualified && (mappingDataSource == null || mappingDataSource == "")))
              {

                Type factoryType = null;
                try
                {
                  // Type.GetType with one argument returns null when the type is not found; other
                  // load errors are caught and traced, and in both cases this mapping entry is
                  // skipped.
                  factoryType = Type.GetType(factoryName);
                }
                catch (Exception exc)
                {
                  if (ProviderConfig.m_bTraceLevelPrivate)
                  {
                    Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Warning,
                      OracleTraceClassName.OracleUdt,
                      OracleTraceFuncName.GetUdtName,
                      " (UDT)   Exception loading Factory '" + factoryName + "':" + exc.Message + "\n");
                  }
                }
                if (factoryType != null)
                {
                  // Errors from creating the factory are not caught here; they leave the method,
                  // and the lock is released on the way out.
                  object factoryInstance = Activator.CreateInstance(factoryType);
                  if (factoryInstance is IOracleCustomTypeFactory)
                  {
                    object newInst = ((IOracleCustomTypeFactory)factoryInstance).CreateObject();
                    // The runtime FullName of the created object is compared with customTypeName,
                    // so callers must pass the namespace-qualified type name.
                    string typeCustomTypeName = newInst.GetType().FullName;
                    UDTSQLName udtTypeName = new UDTSQLName(
                      aNVC["schemaName"],
                      aNVC["typeName"]);
                    // typeName is replaced by each qualifying mapping's UDT name, so it means the
                    // match only once isFound is true.
                    typeName = udtTypeName.FullTypeName;
                    string mappingKey;
                    // Every qualifying mapping is cached, not only the matching one: a mismatch is
                    // stored under its own custom type name with the current data source, so later
                    // lookups for that type can hit the cache.
                    if (typeCustomTypeName == customTypeName)
                    {
                      // customTypeName(from arguement) matches with the customTypeName from the mapping 
                      isFound = true;
                      // In the second pass the found entry has no data source, but it is still
                      // cached under the requested data source, so the next call for this pair
                      // returns from the cache.
                      mappingKey = dsCustomTypeQN; // Map the customTypeName with the current DataSource
                    }
                    else
                    {
                      // customTypeName(from arguement) doesn't match with the customTypeName from the mapping 
                      // Add for caching
                      mappingKey = "dataSource='"
                                                       + dataSource + "' " + CustomTypeName + "='" + typeCustomTypeName + "'";
                    }
                    string traceMsg = " (UDT)   CustomTypeToUdtMapping: [" + dsCustomTypeQN +
                                          " => schemaName='" + udtTypeName.SchemaName + "' typeName='" + udtTypeName.TypeName + "'" + "]\n";

                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                      Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                        OracleTraceClassName.OracleUdt,
                        OracleTraceFuncName.GetUdtName,
                        traceMsg);
                    }
                    try
                    {

                      // An existing key is left untouched and only traced, so the first stored UDT
                      // name for a key is kept.
                      if (!(s_mapCustomTypeNameToUdtName.ContainsKey(mappingKey)))
                      {
                        s_mapCustomTypeNameToUdtName.Add(mappingKey, typeName);
                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                            OracleTraceClassName.OracleUdt,
                            OracleTraceFuncName.GetUdtName,
                            "Added Custom Type Name of '" + customTypeName + "' to Custom Type to UDTName Mapping");
                        }
                      }
                      else
                      {
                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                            OracleTraceClassName.OracleUdt,
                            OracleTraceFuncName.GetUdtName,
                            "Custom Type Name of '" + customTypeName +
                            "' is already existed in Custom Type to UDTName Mapping");
                        }
                      }
                    }
                    catch (Exception e)
                    {
                      // When the add fails, the entry is removed and the exception rethrown only
                      // if the stored name differs from typeName; an equal stored name is kept and
                      // the error is ignored.
                      if (s_mapCustomTypeNameToUdtName[mappingKey] != typeName)
                      {
                        s_mapCustomTypeNameToUdtName.Remove(mappingKey);
                        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Warning,
                          OracleTraceClassName.OracleUdt,
                          OracleTraceFuncName.GetUdtName,
                          "Get exception in getting Custom Type Name of '" + customTypeName + "'" + Environment.NewLine + "Exception=" + e.Message);
                        throw e;
                      }
                    }
                  }
                }
              }
              // Advances the enumerator; when the first pass runs out, a match found in that pass
              // returns at once, otherwise the enumerator is reset and the second pass starts.
              if (!(hasNext = udtNameToMappingObjEnu.MoveNext()) && isQualified)
              {
                //dataasource + customTypeName is not being found in the mapping.(isQualified == true)
                //Try to move to the next loop to get the UDT Name against None datasource + customTypeName
                if (isFound)
                {
                  // Leaving from inside the lock releases it; the value is the UDT name of the
                  // matching mapping.
                  return typeName;
                }
                // Reset and the following MoveNext restart from the first entry, so entries
                // without a data source are looked at only after all data-source-specific entries
                // failed.
                udtNameToMappingObjEnu.Reset();
                isQualified = false;
                hasNext = udtNameToMappingObjEnu.MoveNext();
              }
            }
            //CAT.UDT + DataSource search and search for CAT.UDT but no luck
            if (!isFound)
            {
              // Reached when both passes end without a match, including when the mapping table is
              // empty; the lookup is then reported as an unregistered custom type.
              Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Warning,
                OracleTraceClassName.OracleUdt,
                OracleTraceFuncName.GetUdtName,
                "Cannot find Custom Type Name of '" + customTypeName + "' in Custom Type to UDTName Mapping");
              throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(
                  CustomTypeNotRegisteredMessage,
                  new string[] { "'" + customTypeName + "'" }));
            }
          }
        }
      }
      else
      {
        // A cache hit returns the value read under the lock without loading the mappings.
        return typeName;
      }
      // Reached when a match ends the loop before the enumerator is exhausted, or when the
      // re-check under the lock found a cached name.
      return typeName;
    }

    /// <summary>
    /// Entries are prefixes compared against assembly full names, so each one also excludes any
    /// other assembly whose name starts with the same letters.
    /// </summary>
    internal static void OracleUdt2()
    {
      s_ODPExcludedAssembliesList = new List<String>();
      // Assemblies needed not to be loaded
      s_ODPExcludedAssembliesList.Add("System");
      s_ODPExcludedAssembliesList.Add("Microsoft");
      s_ODPExcludedAssembliesList.Add("mscorlib");
      s_ODPExcludedAssembliesList.Add("Oracle.ManagedDataAccess");
      s_ODPExcludedAssembliesList.Add("OracleInternal");
      s_ODPExcludedAssembliesList.Add("Accessibility");
      s_ODPExcludedAssembliesList.Add("CustomMarshalers");
      s_ODPExcludedAssembliesList.Add("ISymWrapper");
      s_ODPExcludedAssembliesList.Add("PresentationBuildTasks");
      s_ODPExcludedAssembliesList.Add("PresentationCore");
      s_ODPExcludedAssembliesList.Add("PresentationFramework");
      s_ODPExcludedAssembliesList.Add("sysglobl");
      s_ODPExcludedAssembliesList.Add("UIAutomationClient");
      s_ODPExcludedAssembliesList.Add("UIAutomationClientsideProviders");
      s_ODPExcludedAssembliesList.Add("UIAutomationProvider");
      s_ODPExcludedAssembliesList.Add("UIAutomationTypes");
      s_ODPExcludedAssembliesList.Add("WindowsBase");
      s_ODPExcludedAssembliesList.Add("WindowsFormsIntegration");
      s_ODPExcludedAssembliesList.Add("XamlBuildTask");
    }

    // Set Custom Type Mappings 
    internal static void SetCustomTypeMappings()
    {
      // The unlocked null check skips the lock once the table exists; the second check under the
      // lock keeps two threads from both loading it.
      if (s_mapUdtNameToMappingObj == null)
      {
        lock (s_lockObj)
        {
          if (s_mapUdtNameToMappingObj == null)
          {
            // The configuration object fills the table through an out parameter; later code reads
            // it as the mapping from UDT name keys to NameValueCollection entries.
            ConfigBaseClass.GetInstance(false).setudtmapping(out s_mapUdtNameToMappingObj);
          }
        }
      }
    }

    // check if the assembly is a excluded assembly
    internal static bool IsExcludedAssembly(Assembly a)
    {
      // StartsWith on the full name means "System" excludes "System.Data, Version=..." and also
      // any other assembly whose name begins with "System".
      foreach (string s in s_ODPExcludedAssembliesList)
      {
        if (a.FullName.StartsWith(s))
        {
          return true;
        }
      }
      return false;
    }

    // check if the assembly is a excluded assembly
    internal static bool IsExcludedAssembly(AssemblyName childAssemblyName)
    {
      // Same prefix test for a referenced AssemblyName, so excluded references are filtered before
      // any attempt to load them.
      foreach (string s in s_ODPExcludedAssembliesList)
      {
        if (childAssemblyName.FullName.StartsWith(s))
        {
          return true;
        }
      }
      return false;
    }

    // Return all referenced assemblies. It will not load any assemblies excluded 
    // by s_ODPExcludedAssembliesList
    internal static ArrayList GetAllReferencedAssemblies()
    {
      //Hashtable to get all the exisiting assemblies that will be returned
      Hashtable retval = new Hashtable();
      //Hashtable to get all possible assemblies referenced by exisiting 
      //assemblies
      Hashtable possibleAssembliesLoc = new Hashtable();
      // A Stack of full names serves as the work list, so references are followed depth-first from
      // each loaded assembly.
      Stack possibleAssemblies = new Stack();
      Assembly currentAssem = null;

      foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
      {
        if (IsExcludedAssembly(a))
        {
          continue;
        }

        // Dynamic assemblies have no file location, so only static ones are recorded in the
        // location table, though all non-excluded ones are pushed.
        if (!a.IsDynamic && !possibleAssembliesLoc.Contains(a.FullName))
        {
          possibleAssembliesLoc.Add(a.FullName, a.Location);
        }

        possibleAssemblies.Push(a.FullName);
      }
      currentAssem = null;

      while (possibleAssemblies.Count > 0)
      {
        try
        {
          // Loading by full name is tried first; the recorded path is used only if that fails, and
          // only when a path was recorded for this name.
          string asm = (string)possibleAssemblies.Pop();
          try
          {
            //Try to load with Assembly name
            currentAssem = Assembly.Load(asm);
          }
          catch
          {
            //Unable to load, try with Assembly path
            if (possibleAssembliesLoc.Contains(asm))
            {
              currentAssem = Assembly.LoadFrom((string)possibleAssembliesLoc[asm]);
            }
          }

          // Tracing reads currentAssem.FullName, so if no assembly was loaded the resulting
          // exception is handled by the outer catch for this item.
          if (ProviderConfig.m_bTraceLevelPrivate)
          {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.OutputParams,
              OracleTraceClassName.OracleUdt,
              OracleTraceFuncName.GetAllReferencedAssemblies,
              currentAssem.FullName);
          }

          //Make sure the assembly not being added multiple times
          if (!retval.Contains(currentAssem.FullName))
          {
            // retval is keyed by full name, so an assembly reached along several reference paths
            // appears once in the result.
            retval.Add(currentAssem.FullName, currentAssem);
          }
          // A reference is queued only if it is not already waiting on the stack, not already
          // collected, and not excluded, which keeps the walk finite.
          foreach (AssemblyName referencedAssemblyName in currentAssem.GetReferencedAssemblies())
          {
            //Get all the assemblies current assembly referenced to
            if (!possibleAssemblies.Contains(referencedAssemblyName.FullName) &&
              !retval.Contains(referencedAssemblyName.FullName) &&
              !IsExcludedAssembly(referencedAssemblyName))
            {
              string path = "";
              if (!currentAssem.IsDynamic)
              {
                int index = (currentAssem.Location).LastIndexOf("\\");
                if (-1 != index)
                {
                  path = (currentAssem.Location).Substring(0, index + 1);
                }
                // The first path recorded for a name is kept; a later referencing assembly in
                // another directory does not replace it.
                if (!possibleAssembliesLoc.ContainsKey(referencedAssemblyName.FullName))
                {
                  possibleAssembliesLoc.Add(referencedAssemblyName.FullName,
                    (path + referencedAssemblyName.FullName.Substring(0, (referencedAssemblyName.FullName).IndexOf(",")) + ".dll"));
                }
              }

              if (!retval.Contains(referencedAssemblyName.FullName))
              {
                possibleAssemblies.Push(referencedAssemblyName.FullName);
              }

            }
          }
        }
        catch (Exception e)
        {
          // A failure on one item is traced at the private level only and does not stop the walk;
          // that assembly is skipped.
          if (ProviderConfig.m_bTraceLevelPrivate)
          {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Warning,
              OracleTraceClassName.OracleUdt,
              OracleTraceFuncName.GetAllReferencedAssemblies,
              e.Message);
          }
        }
      }
      // The result holds the Assembly objects, in Hashtable enumeration order rather than
      // discovery order.
      return new ArrayList(retval.Values);
    }

    // Given a UDT name to use as index, return a factory by looking up
    // the custom type mappings.
    internal static object GetFactory(
        string typeName,
        string dsQualifiedName,
        string schemaQualifiedName,
        string dsQualifiedSchemaLessName)
    {
      // The fast path reads the Hashtable without the lock; writes happen only under s_lockObj,
      // the one-writer, many-readers pattern that Hashtable supports.
      object factoryInstance = s_mapUdtNameToFactory[dsQualifiedName];
      if (factoryInstance == null)
      {
        lock (s_lockObj)
        {
          // Checked again under the lock so that two threads missing at the same time create only
          // one factory for this key.
          factoryInstance = s_mapUdtNameToFactory[dsQualifiedName];
          if (factoryInstance == null)
          {
            if (s_mapUdtNameToMappingObj == null)
            {
              SetCustomTypeMappings();
            }
            // Keys are tried from most to least specific: data source, schema and type, then
            // schema and type, then data source and type, then type alone; the first hit wins.
            object mapobj = s_mapUdtNameToMappingObj[dsQualifiedName];   // DS QN
            if (mapobj == null)
            {
              mapobj = s_mapUdtNameToMappingObj[schemaQualifiedName]; // schema QN
            }
            if (mapobj == null)
            {
              mapobj = s_mapUdtNameToMappingObj[dsQualifiedSchemaLessName]; // DS QN w/o schema
            }
            if (mapobj == null)
            {

              mapobj = s_mapUdtNameToMappingObj[typeName];  // unqualified typeName without schema
            }
            if (mapobj != null)
            {
              // Type.GetType with true throws if the factory type cannot be found; the new
              // instance is cached only under the most specific key, whichever key matched.
              string factoryNm = ((NameValueCollection)mapobj)["factoryName"];

              // Validate factory
              factoryInstance = Activator.CreateInstance(Type.GetType(factoryNm, true));

              // Add for caching
              s_mapUdtNameToFactory[dsQualifiedName] = factoryInstance;

              // Trace
              if (ProviderConfig.m_bTraceLevelPrivate)
              {
                Trace.Write(OracleTraceLevel.Private, OracleTraceTag.UDT,
                        OracleTraceClassName.OracleUdt, 
                        OracleTraceFuncName.GetFactory,
                        "UdtToFactoryMapping(2): [{1} => {2}]\n",dsQualifiedName,factoryNm);
              }
            }
            else
            {
              // No mapping under any of the four keys is reported as an unregistered type, naming
              // the most specific key.
              throw new InvalidOperationException(OracleStringResourceManager.GetErrorMesg(
                CustomTypeNotRegisteredMessage,
                new string[] { "'" + dsQualifiedName + "'" }));
            }
          }
        }
      }
      // Every later call with the same most specific key gets this same factory instance from the
      // cache.
      return factoryInstance;
    }

    /// <summary>
    /// Builds the four lookup keys from the type, schema and data source, and upper-cases only the
    /// data source, so schema and type must match the mapping keys exactly.
    /// </summary>
    internal static object GetFactory(
      string type,                // assumed to be unqualified
      string schemaName,          // unqualified, assumed not to be null
      string dataSource)          // unqualified, assumed not to be null
    {
      string typeNameForLookup = "typeName='" + type + "'";
      // For type EMP_T, schema HR and data source orcl this gives typeName='EMP_T',
      // schemaName='HR' typeName='EMP_T', dataSource='ORCL' schemaName='HR' typeName='EMP_T' and
      // dataSource='ORCL' typeName='EMP_T'.
      string schemaNameForLookup = "schemaName='" + schemaName + "' " + typeNameForLookup;
      dataSource = dataSource.ToUpper();
      string dsQualifiedSchemaName = "dataSource='" + dataSource + "' " + schemaNameForLookup;
      string dsQualifiedName = "dataSource='" + dataSource + "' " + typeNameForLookup;
      // Arguments are passed in the order the four-key overload searches them, so the
      // data-source-and-schema key fills its dsQualifiedName parameter and also serves as the
      // cache key.
      return OracleUdt.GetFactory(typeNameForLookup, dsQualifiedSchemaName, schemaNameForLookup, dsQualifiedName);
    }
  }
}
