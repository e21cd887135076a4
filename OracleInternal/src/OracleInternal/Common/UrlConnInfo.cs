/*
 * Holds the connection details read from a URL-based configuration provider: a parsed connection
 * string builder, user and proxy passwords with the keys naming their source, and extra connection
 * properties. The constructor builds a password-free connection string and a "resulting" form that
 * ends in empty PASSWORD and PROXY PASSWORD markers, while ResultingConnectionString rebuilds it
 * with the real passwords under m_urlChangedLock. RefreshPassws fetches fresh info from the
 * provider and checks it with IsSameResultingConnStr; it reports changed passwords, which the
 * caller then hands to UpdatePassws to store with a new timestamp. MakeCopy snapshots the state
 * for a cache and copies the opaque passwords under the lock. PopulateConnProperties pushes
 * provider properties onto a connection unless the application set them itself.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Common
{
  internal class UrlConnInfo : UrlProviderInfo
  {
    /// <summary>
    /// Connection string builder containing everything which was parsed from connection string or from Vault
    /// </summary>
    protected OracleConnectionStringBuilder m_connStrBlr;  

    /// <summary>
    /// Original connection string 
    /// </summary>
    protected string m_passwLessConnStr;      

    /// <summary>
    /// Original connection string with user or proxy password if they were supplied
    /// </summary>
    protected string m_passwLessResultingConnStr;     

    /// <summary>
    /// Source of the user password
    /// </summary>
    protected ConfigPasswKey m_userPasswKey;

    /// <summary>
    /// What user password should be set on the connection
    /// </summary>
    protected internal OracleOpaqueString m_userOpaquePassw;

    /// <summary>
    /// Source of the proxy password
    /// </summary>
    protected ConfigPasswKey m_proxyPasswKey;

    /// <summary>
    /// What proxy password should be set on the connection
    /// </summary>
    protected internal OracleOpaqueString m_proxyOpaquePassw;

    /// <summary>
    /// Update passwords from last retrieved time
    /// </summary> 
    protected DateTime m_passwsUpdatedTime;

    /// <summary>
    /// Passwords updated location
    /// </summary>
    internal PasswSource m_passwSource;

    /// <summary>
    /// Connection properties from Secrets bundle
    /// </summary>
    protected Dictionary<string, string> m_connProperties;

    /// <summary>
    /// Records where a password was supplied. SetPasswSource picks the first true flag in the order
    /// ODPConnStr, ODPPassw, Passw, and falls back to None. IsSameResultingConnStr treats a
    /// differing source as a different connection.
    /// </summary>
    internal enum PasswSource
    {
      None,
      ODPConnStr,
      ODPPassw,
      Passw
    }

    /// <summary>
    /// Parameterless constructor used by MakeCopy(), which then fills the fields through
    /// MakeCopy(UrlProviderInfo).
    /// </summary>
    internal UrlConnInfo()
    {
    }

    internal UrlConnInfo(AbstractUrlProvider configProvider,
                         OracleConnectionStringBuilder connStrBlr,
                         Dictionary<string, string> connProperties,
                         ConfigPasswKey userPasswKey,
                         OracleOpaqueString userPassw,
                         ConfigPasswKey proxyPasswKey,
                         OracleOpaqueString proxyPassw)
      : base(configProvider)
    {
      // Both timestamps start at the same instant. UpdatePassws(UrlProviderInfo) adopts another
      // instance's passwords only when both of that instance's times are strictly later than this
      // instance's times.
      m_urlRefreshedTime = m_passwsUpdatedTime = System.DateTime.Now;
      m_connStrBlr = connStrBlr;

      m_userPasswKey = userPasswKey;
      m_userOpaquePassw = userPassw;

      m_proxyPasswKey = proxyPasswKey;
      m_proxyOpaquePassw = proxyPassw;

      m_connProperties = connProperties;

      // Pooling is taken from the builder only when the connection string sets POOLING explicitly;
      // otherwise m_bPooling is left as it was.
      if (m_connStrBlr.Count > 0 &&
          m_connStrBlr.IsConnectionStringAttributeSet("POOLING"))
      {
        m_bPooling = m_connStrBlr.Pooling;
      }

      // The builder's connection string becomes the password-free base, and
      // ResultingConnectionString appends the real passwords to it on demand.
      m_passwLessConnStr = m_connStrBlr.ConnectionString;

      m_passwLessResultingConnStr = m_passwLessConnStr;
      // The marker depends only on a set key and a non-null password, not on the password text.
      // For example, "Data Source=db1" with a user key and password becomes "Data
      // Source=db1;PASSWORD=". With a proxy password as well, it becomes "Data
      // Source=db1;PASSWORD=;PROXY PASSWORD=".
      if (m_userPasswKey != ConfigPasswKey.None &&
          m_userOpaquePassw != null)
      {
        // We need to always append P/C so the ADO Framework is forced
        // to call the connection string parser again next time even if connection string
        // has not change and user only updated passwords
        m_passwLessResultingConnStr += ";PASSWORD=";
      }

      // The proxy marker is always appended after the user marker, so the same inputs always give
      // the same string, and IsSameResultingConnStr relies on that string comparison.
      if (m_proxyPasswKey != ConfigPasswKey.None &&
          m_proxyOpaquePassw != null)
      {
        m_passwLessResultingConnStr += ";PROXY PASSWORD=";
      }
    }

    internal override bool IsEmpty
    {
      get
      {
        // Empty only when the connection string is blank and neither password key is set. A
        // password key alone makes the info non-empty, even when the string is blank.
        if (string.IsNullOrWhiteSpace(m_passwLessConnStr) &&
            m_userPasswKey == ConfigPasswKey.None &&
            m_proxyPasswKey == ConfigPasswKey.None)
          return true;

        return false;
      }
    }

    /// <summary>
    /// This is the original connection string with the N/C password appenden
    /// to the end and will get to the ODP.NET connection
    /// </summary> 
    internal string PasswLessResultingConnectionString
    {
      // Returns the form with empty markers, so it never carries password text.
      get
      {
        return m_passwLessResultingConnStr;
      }
    }

    /// <summary>
    /// This is the original connection string with passwords appenden
    /// to the end and will get to the ODP.NET connection. This should be
    /// used for Internal purpose only and should be obfuscated. No need of lock
    /// as N/C String was utilized to create the connection and do ConnectionOpen
    /// and will never update that connection again.
    /// </summary> 
    internal string ResultingConnectionString
    {
      get
      {
        // Starts from the password-free base rather than m_passwLessResultingConnStr, so the empty
        // markers are not duplicated ahead of the real values.
        string connStr = m_passwLessConnStr;

        // The update methods replace the opaque password references under this same lock, so the
        // user and proxy passwords read here come from one consistent state.
        lock (m_urlChangedLock)
        {
          if (m_userPasswKey != ConfigPasswKey.None &&
                m_userOpaquePassw != null)
          {
            string userPassw = m_userOpaquePassw.GetString();
            // A blank or whitespace password adds nothing. The result can then lack a PASSWORD
            // part even though PasswLessResultingConnectionString still ends with the marker.
            if (!string.IsNullOrWhiteSpace(userPassw))
            {
              connStr += ";PASSWORD=" + userPassw;
            }
          }

          if (m_proxyPasswKey != ConfigPasswKey.None &&
              m_proxyOpaquePassw != null)
          {
            // The proxy password follows the same rule. With both passwords, "Data Source=db1"
            // becomes "Data Source=db1;PASSWORD=p1;PROXY PASSWORD=p2".
            string proxyPassw = m_proxyOpaquePassw.GetString();
            if (!string.IsNullOrWhiteSpace(proxyPassw))
            {
              connStr += ";PROXY PASSWORD=" + proxyPassw;
            }
          }
        }
        return connStr;
      }
    }

    /// <summary>
    /// Update memory even though providerInfo has not changed 
    /// </summary>
    internal void UpdatePassws(UrlConnInfo urlConnInfo)
    {
      // Takes over the keys and the same opaque password objects from the other instance, without
      // taking m_urlChangedLock and without touching m_passwsUpdatedTime.
      m_userPasswKey = urlConnInfo.m_userPasswKey;
      m_userOpaquePassw = urlConnInfo.m_userOpaquePassw;
      
      m_proxyPasswKey = urlConnInfo.m_proxyPasswKey;
      m_proxyOpaquePassw = urlConnInfo.m_proxyOpaquePassw;

      // Only the refresh time is taken over. The password time stays, so later
      // UpdatePassws(UrlProviderInfo) comparisons still use this instance's own password time.
      m_urlRefreshedTime = urlConnInfo.RefreshedTime;
    }

    internal bool ContainPassws
    {
      get
      {
        // True when either key is set, whether or not the password values are null.
        return m_userPasswKey != ConfigPasswKey.None ||
               m_proxyPasswKey != ConfigPasswKey.None;
      }
    }

    /// <summary>
    /// Applies each provider property to the connection's delegate. A case is skipped when its
    /// matching setByApp flag (or wallet or token flag) is set, so values the application set
    /// itself win. An invalid value throws OracleException with code CON_STR_INVALID_VALUE, naming
    /// the key and value. The throw stops the loop, so properties later in the dictionary are not
    /// applied.
    /// </summary>
    internal virtual void PopulateConnProperties(OracleConnection conn, bool bOverride = false)
    {
      // A null or empty dictionary leaves the connection unchanged.
      if (m_connProperties != null && m_connProperties.Count > 0)
      {

        foreach (KeyValuePair<string, string> pair in m_connProperties)
        {
          // A C# string switch matches keys exactly and case-sensitively. Keys in another casing,
          // such as "FetchSize", and unknown keys fall through with no effect.
          switch (pair.Key)
          {
            case "CHUNKMIGRATIONCONNECTIONTIMEOUT":
              {
                if (!conn.m_delegate.m_bChunkMigrationConnectionTimeout_setByApp)
                {
                  // The timeout is passed as the raw string; any checking is left to the
                  // delegate's setter.
                  conn.m_delegate.ChunkMigrationConnectionTimeout
                    = pair.Value;
                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                "Property=" + pair.Key +
                                "; value=" + pair.Value);
                }
                break;
              }
            case "DRCPCONNECTIONCLASS":
              {
                if (!conn.m_delegate.m_bDrcpConnectionClass_setByApp)
                {
                  conn.m_delegate.DRCPConnectionClass = pair.Value;
                  
                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                "Property=" + pair.Key +
                                "; value=" + pair.Value);
                }
                break;
              }
            case "OCICOMPARTMENT":
              {
                // Each OCI-related property is copied as a raw string under its own setByApp guard
                // and traced with the raw value.
                if (!conn.m_delegate.m_bOciCompartment_setByApp)
                {
                  conn.m_delegate.OciCompartment
                    = pair.Value;
                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                "Property=" + pair.Key +
                                "; value=" + pair.Value);
                }
                break;
              }
            case "OCIDATABASE":
              {
                if (!conn.m_delegate.m_bOciDatabase_setByApp)
                {
                  conn.m_delegate.OciDatabase
                    = pair.Value;
                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                "Property=" + pair.Key +
                                "; value=" + pair.Value);
                }
                break;
              }
            case "OCIIAMURL":
              {
                if (!conn.m_delegate.m_bOciIamUrl_setByApp)
                {
                  conn.m_delegate.OciIamUrl
                    = pair.Value;
                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                "Property=" + pair.Key +
                                "; value=" + pair.Value);
                }
                break;
              }
            case "OCITENANCY":
              {
                if (!conn.m_delegate.m_bOciTenancy_setByApp)
                {
                  conn.m_delegate.OciTenancy
                    = pair.Value;
                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                "Property=" + pair.Key +
                                "; value=" + pair.Value);
                }
                break;
              }
            case "DATABASEEDITIONNAME":
              {
                // The guard flag for the edition name is m_bUserProvidedConEditionName_setByApp,
                // named differently from the other flags.
                if (!conn.m_delegate.m_bUserProvidedConEditionName_setByApp)
                {
                  conn.m_delegate.DatabaseEditionName
                    = pair.Value;
                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                "Property=" + pair.Key +
                                "; value=" + pair.Value);
                }
                break;
              }
            case "PASSWORDAUTHENTICATION":
              {
                if (!conn.m_delegate.m_bPasswAuth_setByApp)
                {
                  OraclePasswordAuth passwAuth;
                  // Parsing ignores case. Enum.TryParse also accepts numeric text, so "5" succeeds
                  // even when no member has that value. Text that fails to parse throws instead of
                  // being skipped.
                  if (Enum.TryParse<OraclePasswordAuth>(pair.Value, true, out passwAuth))
                  {
                    conn.m_delegate.PasswAuthentication = passwAuth;
                    if (ProviderConfig.m_bTraceLevelPrivate)
                      Trace.Write(OracleTraceLevel.Private, // Trace Level
                                  OracleTraceTag.URLProv,
                                  OracleTraceClassName.UrlConnInfo,
                                  OracleTraceFuncName.PopulateConnProperties,
                                  $"Property={pair.Key}; value={passwAuth}");
                  }
                  else
                  {
                    throw new OracleException(ResourceStringConstants.CON_STR_INVALID_VALUE, string.Empty, string.Empty,
                                              OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE,
                                              new string[] { pair.Key, pair.Value }), -1);
                  }
                }
                break;
              }
            case "TOKENAUTHENTICATION":
              {
                if (!conn.m_delegate.m_bTokenAuth_setByApp)
                {
                  OracleTokenAuth tokenAuth;
                  // Same parsing and failure rule as PASSWORDAUTHENTICATION, here into
                  // OracleTokenAuth.
                  if (Enum.TryParse<OracleTokenAuth>(pair.Value, true, out tokenAuth))
                  {
                    conn.m_delegate.TokenAuthentication = tokenAuth;
                    if (ProviderConfig.m_bTraceLevelPrivate)
                      Trace.Write(OracleTraceLevel.Private, // Trace Level
                                  OracleTraceTag.URLProv,
                                  OracleTraceClassName.UrlConnInfo,
                                  OracleTraceFuncName.PopulateConnProperties,
                                  $"Property={pair.Key}; value={tokenAuth}");
                  }
                  else
                  {
                    throw new OracleException(ResourceStringConstants.CON_STR_INVALID_VALUE, string.Empty, string.Empty,
                                              OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE,
                                              new string[] { pair.Key, pair.Value }), -1);
                  }
                }
                break;
              }
            case "BINDBYNAME":
              {
                if (!conn.m_delegate.m_bBindByName_setByApp)
                {
                  // The text is converted by OracleConnectionStringBuilder.ConvertStringToBool,
                  // with the key passed along. The trace then logs the value read back from the
                  // delegate.
                  conn.m_delegate.BindByName
                    = OracleConnectionStringBuilder.ConvertStringToBool(pair.Key, pair.Value);

                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                $"Property={pair.Key}; value={conn.m_delegate.BindByName}");
                }
                break;
              }
            case "COMMANDTIMEOUT":
              {
                if (!conn.m_delegate.m_bCommandTimeout_setByApp)
                {
                  // The try also covers the setter, so both a conversion failure and a setter
                  // failure are wrapped, with the original as the inner exception. Convert.ToInt32
                  // throws FormatException for "abc" and OverflowException for "3000000000"; a
                  // null value converts to 0.
                  try
                  {
                    conn.m_delegate.CommandTimeout = Convert.ToInt32(pair.Value);
                    if (ProviderConfig.m_bTraceLevelPrivate)
                      Trace.Write(OracleTraceLevel.Private, // Trace Level
                                  OracleTraceTag.URLProv,
                                  OracleTraceClassName.UrlConnInfo,
                                  OracleTraceFuncName.PopulateConnProperties,
                                  $"Property={pair.Key}; value={conn.m_delegate.CommandTimeout}");
                  }
                  catch (Exception e)
                  {
                    throw new OracleException(ResourceStringConstants.CON_STR_INVALID_VALUE, string.Empty, string.Empty,
                                              OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE,
                                              new string[] { pair.Key, pair.Value }), e);
                  }
                }
                break;
              }
            case "CONNECTIONIDPREFIX":
              {
                if (!conn.m_delegate.m_bConnectionIdPrefix_setByApp)
                {
                  // There is a second guard: an existing non-empty prefix is kept even when the
                  // application did not set it, so the provider value only fills an empty prefix.
                  // It is written to the field directly rather than through a property.
                  if (string.IsNullOrEmpty(conn.m_delegate.m_connectionIdPrefix))
                  {
                    conn.m_delegate.m_connectionIdPrefix
                      = pair.Value;
                    if (ProviderConfig.m_bTraceLevelPrivate)
                      Trace.Write(OracleTraceLevel.Private, // Trace Level
                                  OracleTraceTag.URLProv,
                                  OracleTraceClassName.UrlConnInfo,
                                  OracleTraceFuncName.PopulateConnProperties,
                                  "Property=" + pair.Key +
                                  "; value=" + pair.Value);
                  }
                }
                break;
              }
            case "FETCHSIZE":
              {
                if (!conn.m_delegate.m_bFetchSize_setByApp)
                {
                  try
                  {
                    // Parsed as Int64, so values up to Int64.MaxValue convert; any failure is
                    // wrapped the same way as for COMMANDTIMEOUT.
                    conn.m_delegate.FetchSize = Convert.ToInt64(pair.Value);
                    if (ProviderConfig.m_bTraceLevelPrivate)
                      Trace.Write(OracleTraceLevel.Private, // Trace Level
                                  OracleTraceTag.URLProv,
                                  OracleTraceClassName.UrlConnInfo,
                                  OracleTraceFuncName.PopulateConnProperties,
                                  $"Property={pair.Key}; value={conn.m_delegate.FetchSize}");
                  }
                  catch (Exception e)
                  {
                    throw new OracleException(ResourceStringConstants.CON_STR_INVALID_VALUE, string.Empty, string.Empty,
                                              OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE,
                                              new string[] { pair.Key, pair.Value }), e);
                  }
                }
                break;
              }
            case "MAXSTATEMENTCACHESIZE":
              {
                if (!conn.m_delegate.m_bMaxStatementCacheSize_setByApp)
                {
                  try
                  {
                    // Parsed as Int32 with the same wrapping of conversion and setter failures.
                    conn.m_delegate.MaxStatementCacheSize = Convert.ToInt32(pair.Value);
                    if (ProviderConfig.m_bTraceLevelPrivate)
                      Trace.Write(OracleTraceLevel.Private, // Trace Level
                                  OracleTraceTag.URLProv,
                                  OracleTraceClassName.UrlConnInfo,
                                  OracleTraceFuncName.PopulateConnProperties,
                                  "Property=" + pair.Key +
                                  "; value=" + pair.Value);
                  }
                  catch (Exception e)
                  {
                    throw new OracleException(ResourceStringConstants.CON_STR_INVALID_VALUE, string.Empty, string.Empty,
                                              OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE,
                                              new string[] { pair.Key, pair.Value }), e);
                  }
                }
                break;
              }
            case "PIPELINING":
              {
                if (!conn.m_delegate.m_bPipelining_setByApp)
                {
                  // Converted with ConvertStringToBool, like BINDBYNAME.
                  conn.m_delegate.Pipelining
                    = OracleConnectionStringBuilder.ConvertStringToBool(pair.Key, pair.Value);

                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                $"Property={pair.Key}; value={conn.m_delegate.Pipelining}");
                }
                break;
              }
            case "SERVICERELOCATIONCONNECTIONTIMEOUT":
              {
                if (!conn.m_delegate.m_bServiceRelocationConnectionTimeout_setByApp)
                {
                  // The value is stored as a string, and the trace logs what the delegate holds
                  // after the assignment rather than the raw input.
                  conn.m_delegate.ServiceRelocationConnectionTimeout
                    = pair.Value;
                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                "Property=" + pair.Key +
                                "; value=" + conn.m_delegate.ServiceRelocationConnectionTimeout);
                }
                break;
              }
            case "USECLIENTINITIATEDCQN":
              {
                if (!conn.m_delegate.m_bUseClientInitiatedCQN_setByApp)
                {
                  // Converted with ConvertStringToBool, like BINDBYNAME.
                  conn.m_delegate.UseClientInitiatedCQN
                    = OracleConnectionStringBuilder.ConvertStringToBool(pair.Key, pair.Value);
                  if (ProviderConfig.m_bTraceLevelPrivate)
                    Trace.Write(OracleTraceLevel.Private, // Trace Level
                                OracleTraceTag.URLProv,
                                OracleTraceClassName.UrlConnInfo,
                                OracleTraceFuncName.PopulateConnProperties,
                                "Property=" + pair.Key +
                                "; value=" + pair.Value);
                }
                break;
              }
            case "SSLWALLET":
              {
                // Guarded by m_bIsWalletLocationSet rather than a setByApp flag. The value must be
                // Base64 and is decoded to the wallet bytes; malformed Base64 throws
                // FormatException, which is wrapped. The trace masks the value.
                if (!conn.m_delegate.m_bIsWalletLocationSet)
                {
                  try
                  {
                    conn.m_delegate.m_SSLWalletBytes
                      = Convert.FromBase64String(pair.Value);
                    if (ProviderConfig.m_bTraceLevelPrivate)
                      Trace.Write(OracleTraceLevel.Private, // Trace Level
                                  OracleTraceTag.URLProv,
                                  OracleTraceClassName.UrlConnInfo,
                                  OracleTraceFuncName.PopulateConnProperties,
                                  "Property=" + pair.Key +
                                  "; value=********");
                  }
                  catch (Exception e)
                  {
                    throw new OracleException(ResourceStringConstants.CON_STR_INVALID_VALUE, string.Empty, string.Empty,
                                              OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE,
                                              new string[] { pair.Key, pair.Value }), e);
                  }
                }
                break;
              }
            case "ACCESSTOKEN":
              {
                if (!conn.m_delegate.m_bTokenLocation_setByApp)
                {
                  try
                  {
                    // The value is decoded from Base64, then the bytes are read as UTF-8
                    // characters and wrapped in an OracleAccessToken. Failure at any step is
                    // wrapped. Guarded by m_bTokenLocation_setByApp, and the trace masks the
                    // value.
                    conn.m_delegate.AccessToken
                      = new OracleAccessToken(
                              System.Text.Encoding.UTF8.GetChars(
                                  Convert.FromBase64String(pair.Value)));
                    if (ProviderConfig.m_bTraceLevelPrivate)
                      Trace.Write(OracleTraceLevel.Private, // Trace Level
                                  OracleTraceTag.URLProv,
                                  OracleTraceClassName.UrlConnInfo,
                                  OracleTraceFuncName.PopulateConnProperties,
                                  "Property=" + pair.Key +
                                  "; value=********");
                  }
                  catch (Exception e)
                  {
                    throw new OracleException(ResourceStringConstants.CON_STR_INVALID_VALUE, string.Empty, string.Empty,
                                              OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CON_STR_INVALID_VALUE,
                                              new string[] { pair.Key, pair.Value }), e);
                  }
                }
                break;
              }
          }
        }
      }
    }

    internal override void MakeCopy(UrlProviderInfo providerInfo)
    {
      base.MakeCopy(providerInfo);

      // The as cast yields null for a target of another type, and the first assignment below would
      // then throw NullReferenceException.
      UrlConnInfo connInfo = providerInfo as UrlConnInfo;

      // No need of lock .. because it was put in the Cache
      connInfo.m_connStrBlr = m_connStrBlr;
      // These fields are plain reference or value assignments, so the builder and properties
      // dictionary objects are shared with the copy.
      connInfo.m_passwLessConnStr = m_passwLessConnStr;
      connInfo.m_passwLessResultingConnStr = m_passwLessResultingConnStr;
      connInfo.m_connProperties = m_connProperties;
      connInfo.m_bPooling = m_bPooling;

      // This is to guarantee that no HealthCheck thread is updating the connection info
      // in which case we will not be able to provide updated copy in the Cache
      lock (m_urlChangedLock)
      {
        // The timestamps, keys and passwords are read under the lock, so the copy never mixes a
        // new password with an old timestamp.
        connInfo.m_urlRefreshedTime = m_urlRefreshedTime;
        connInfo.m_passwsUpdatedTime = m_passwsUpdatedTime;

        connInfo.m_userPasswKey = m_userPasswKey;
        // A null source password leaves the target's field as it was, which is null for an
        // instance from MakeCopy().
        if (m_userOpaquePassw != null)
        {
          // The copy gets its own opaque string from Copy(), so a later password change here does
          // not reach the cached copy.
          connInfo.m_userOpaquePassw = m_userOpaquePassw.Copy();
        }

        connInfo.m_proxyPasswKey = m_proxyPasswKey;
        if (m_proxyOpaquePassw != null)
        {
          connInfo.m_proxyOpaquePassw = m_proxyOpaquePassw.Copy();
        }
      }
    }

    internal DateTime PasswUpdatedTime
    {
      get
      {
        // Read under the lock that guards every write of this value, and used by other instances
        // when deciding whether to adopt this one's passwords.
        lock (m_urlChangedLock)
        {
          return m_passwsUpdatedTime;
        }
      }
    }

    /// <summary>
    /// This method compares if url and connection string are same without checking for passwords and IsSecure property.
    /// IsSecrue property will be overwritten later
    /// </summary>
    internal virtual bool IsSameResultingConnStr(UrlConnInfo connInfo)
    {
      // Checks run in order: identity, provider type and pooling, password source, builder
      // equivalence, both password-free strings, the keys, then the properties. The first mismatch
      // returns false. Password values themselves are never compared here.
      if (ReferenceEquals(connInfo, this))
      {
        return true;
      }

      if (connInfo.m_urlProvider.ProviderType != m_urlProvider.ProviderType ||
          connInfo.m_bPooling != m_bPooling)
      {
        return false;
      }

      if (m_passwSource != connInfo.m_passwSource)
      {
        return false;
      }

      if (!connInfo.m_connStrBlr.EquivalentTo(m_connStrBlr))
      {
        return false;
      }

      // string.Compare uses the current culture, and two null strings compare equal.
      if (string.Compare(connInfo.m_passwLessConnStr, m_passwLessConnStr) != 0)
      {
        return false;
      }

      if (string.Compare(connInfo.m_passwLessResultingConnStr, m_passwLessResultingConnStr) != 0)
      {
        return false;
      }

      // Together with the proxy check below, these branches reduce to plain equality of the two
      // keys. Two None keys match, and a set key must match exactly.
      if (connInfo.m_userPasswKey != ConfigPasswKey.None)
      {
        if (connInfo.m_userPasswKey != m_userPasswKey)
        {
          return false;
        }
      }
      else if (m_userPasswKey != ConfigPasswKey.None)
      {
        return false;
      }

      if (connInfo.m_proxyPasswKey != ConfigPasswKey.None)
      {
        if (connInfo.m_proxyPasswKey != m_proxyPasswKey)
        {
          return false;
        }
      }
      else if (m_proxyPasswKey != ConfigPasswKey.None)
      {
        return false;
      }

      // A null dictionary matches only another null, so an empty dictionary and a null one differ.
      if (connInfo.m_connProperties != null &&
          m_connProperties == null)
      {
        return false;
      }
      else if (connInfo.m_connProperties == null &&
               m_connProperties != null)
      {
        return false;
      }
      else if (connInfo.m_connProperties != null &&
               m_connProperties != null)
      {
        // Equal counts plus every key of this dictionary found in the other with the same value
        // means both hold the same pairs. For example, {"FETCHSIZE":"100"} against
        // {"FETCHSIZE":"200"} fails at the value check.
        if (connInfo.m_connProperties.Count != m_connProperties.Count)
        {
          return false;
        }

        foreach (KeyValuePair<string, string> pair in m_connProperties)
        {
          if (!connInfo.m_connProperties.ContainsKey(pair.Key))
          {
            return false;
          }
          else
          {
            if (connInfo.m_connProperties[pair.Key] != pair.Value)
            {
              return false;
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Copies the base state and the connection details into a new info.
    /// </summary>
    internal override UrlProviderInfo MakeCopy()
    {
      // Builds an empty instance, then fills it through the overload so the copying logic stays in
      // one place.
      UrlConnInfo urlInfo = new UrlConnInfo();

      MakeCopy(urlInfo);

      return urlInfo;
    }

    internal bool HasSamePassws(UrlConnInfo connInfo)
    {
      // Compares only the password values through OracleOpaqueString.Equals; keys and connection
      // strings are not checked.
      return OracleOpaqueString.Equals(m_userOpaquePassw, connInfo.m_userOpaquePassw)
                       &&
             OracleOpaqueString.Equals(m_proxyOpaquePassw, connInfo.m_proxyOpaquePassw);
    }

    internal bool RefreshPassws(out OracleOpaqueString userSecuredPassw, out OracleOpaqueString proxySecuredPassw)
    {
      // Returns true when at least one password changed. The new passwords come back through the
      // out parameters and are not stored here; the caller stores them with
      // UpdatePassws(OracleOpaqueString, OracleOpaqueString). The provider call runs while
      // m_urlChangedLock is held, so readers of ResultingConnectionString or PasswUpdatedTime on
      // this instance wait for it.
      bool b = false;
      userSecuredPassw = null;
      proxySecuredPassw = null;
      lock (m_urlChangedLock)
      {
        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, // Trace Level
                  OracleTraceTag.URLProv,
                  OracleTraceClassName.UrlConnInfo,
                  OracleTraceFuncName.RefreshPassword,
                  "Refreshing connection information for " + m_urlProvider.ProviderUrl.SecureUrlConnStr); 

        // Need Create a new to not override variables which are being used to create a connection
        // ResultingConnectionString is not thread safe. Do not use in HealthCheck Thread
        UrlConnInfo connInfo = (UrlConnInfo)m_urlProvider.GetConnectionInfo();

        // When the fresh info differs in anything other than passwords, both out values stay null
        // and false is returned. The refresh time below is still advanced.
        if (IsSameResultingConnStr(connInfo))
        {
          // A password counts as changed only when its key is set, the key is unchanged and the
          // value differs. For example, a user password changed from p1 to p2 under the same key
          // sets userSecuredPassw to the new opaque string, and the proxy output stays null.
          if (m_userPasswKey != ConfigPasswKey.None &&
              m_userPasswKey == connInfo.m_userPasswKey &&
              !OracleOpaqueString.Equals(m_userOpaquePassw, connInfo.m_userOpaquePassw))
          {
            userSecuredPassw = connInfo.m_userOpaquePassw;
            b = true;
          }

          if (m_proxyPasswKey != ConfigPasswKey.None &&
              m_proxyPasswKey == connInfo.m_proxyPasswKey &&
              !OracleOpaqueString.Equals(m_proxyOpaquePassw, connInfo.m_proxyOpaquePassw))
          {
            proxySecuredPassw = connInfo.m_proxyOpaquePassw;
            b = true;
          }
        }

        // The refresh time advances on every call, whether or not a password changed.
        m_urlRefreshedTime = System.DateTime.Now;

        if (ProviderConfig.m_bTraceLevelPrivate)
          Trace.Write(OracleTraceLevel.Private, // Trace Level
                  OracleTraceTag.URLProv,
                  OracleTraceClassName.UrlConnInfo,
                  OracleTraceFuncName.RefreshPassword,
                  String.Format("Refreshed connection information for {0} at {1}.  Update passwords = {2}",
                                m_urlProvider.ProviderUrl.SecureUrlConnStr, m_urlRefreshedTime, b));
      }
      return b;
    }

    internal void UpdatePassws(OracleOpaqueString userPassw, OracleOpaqueString proxyPassw)
    {
      lock (m_urlChangedLock)
      {
        // With both arguments null, nothing changes, including the timestamp.
        if (userPassw != null || proxyPassw != null)
        {
          // One timestamp covers both passwords. UpdatePassws(UrlProviderInfo) compares it to
          // decide whether another instance holds newer passwords.
          m_passwsUpdatedTime = System.DateTime.Now;

          // Always update if not null since old expired passwords may be
          // saved in the cache. We need to make sure this never falls
          // back to old after reloading from cache
          if (userPassw != null)
          {
            m_userOpaquePassw = userPassw;

            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, // Trace Level
                     OracleTraceTag.URLProv,
                     OracleTraceClassName.UrlConnInfo,
                     OracleTraceFuncName.UpdatePassword,
                     $"User Password is updated for {m_urlProvider.ProviderUrl.SecureUrlConnStr} at {m_passwsUpdatedTime}"); 
          }

          // Always update if not null since old expired passwords may be
          // saved in the cache. We need to make sure this never falls
          // back to old after reloading from cache
          if (proxyPassw != null)
          {
            m_proxyOpaquePassw = proxyPassw;

            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, // Trace Level
                     OracleTraceTag.URLProv,
                     OracleTraceClassName.UrlConnInfo,
                     OracleTraceFuncName.UpdatePassword,
                     $"Proxy Password is updated for {m_urlProvider.ProviderUrl.SecureUrlConnStr} at {m_passwsUpdatedTime}");
          }
        }
      }
    }

    internal override void UpdatePassws(UrlProviderInfo connInfo)
    {
      // The cast throws InvalidCastException when the argument is not a UrlConnInfo.
      UrlConnInfo ci = (UrlConnInfo)connInfo;

      // Check first time for faster response as no locking is used
      // No harm if it does not detect change here
      if (m_urlRefreshedTime < ci.RefreshedTime &&
          m_passwsUpdatedTime < ci.PasswUpdatedTime)
      {
        // The unlocked check reads this instance's times without the lock and only filters out the
        // common no-change case; the locked re-check makes the decision.
        lock (m_urlChangedLock)
        {
          // Check for our second time in case other thread has already updated the password
          if (m_urlRefreshedTime < ci.RefreshedTime &&
              m_passwsUpdatedTime < ci.PasswUpdatedTime &&
              m_userPasswKey == ci.m_userPasswKey &&
              ci.m_userOpaquePassw != null)
          {
            // Both timestamps are taken from ci, so a second call with the same ci fails the
            // strict comparison and does nothing. The user password is adopted only under the same
            // key and when ci holds a non-null value.
            m_urlRefreshedTime = ci.RefreshedTime;
            m_passwsUpdatedTime = ci.PasswUpdatedTime;
            m_userOpaquePassw = ci.m_userOpaquePassw;

            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, // Trace Level
                      OracleTraceTag.URLProv,
                      OracleTraceClassName.UrlConnInfo,
                      OracleTraceFuncName.UpdatePassword,
                      $"User Password is updated for {m_urlProvider.ProviderUrl.SecureUrlConnStr} in cache at {System.DateTime.Now}"); 
          }

          // We have seen some cases where app is keeping both user and proxy password and updating 1 of them
          // Instead of checking for user or proxy we are updating both
          if (m_proxyPasswKey == ci.m_proxyPasswKey &&
              ci.m_proxyOpaquePassw != null)
          {
            // This block is inside the outer time check but not the inner one. If the user block
            // already copied ci's times, the proxy password is still adopted; it needs only
            // matching proxy keys and a non-null value. The times are then reassigned to the same
            // values.
            m_urlRefreshedTime = ci.RefreshedTime;
            m_passwsUpdatedTime = ci.PasswUpdatedTime;
            m_proxyOpaquePassw = ci.m_proxyOpaquePassw;

            if (ProviderConfig.m_bTraceLevelPrivate)
              Trace.Write(OracleTraceLevel.Private, // Trace Level
                     OracleTraceTag.URLProv,
                     OracleTraceClassName.UrlConnInfo,
                     OracleTraceFuncName.UpdatePassword,
                     $"Proxy Password is updated for {m_urlProvider.ProviderUrl.SecureUrlConnStr} in cache at {System.DateTime.Now}");
          }
        }
      }
    }

    internal void SetPasswSource(bool passwInConnectionString, bool passwInOdpPassw, bool passwInPassw)
    {
      // The connection string takes priority, then the ODP password, then the plain password. For
      // example, (false, true, true) yields ODPPassw, and all false yields None.
      if (passwInConnectionString)
        m_passwSource = PasswSource.ODPConnStr;
      else if (passwInOdpPassw)
        m_passwSource = PasswSource.ODPPassw;
      else if (passwInPassw)
        m_passwSource = PasswSource.Passw;
      else
        m_passwSource = PasswSource.None;
    }
  }
}
