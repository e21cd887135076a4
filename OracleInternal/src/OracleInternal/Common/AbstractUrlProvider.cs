using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Diagnostics;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.ConnectionPool;

namespace OracleInternal.Common
{
  // Abstract base class for all URL providers and secret providers.  
  // Abstract is internal, it is not visible to the user.
  internal abstract class AbstractUrlProvider
  {

    #region Constants

    // Multiple key/value combos must separated by the ODPKEY_SEPARATOR.
    protected const string ODPKEY_SEPARATOR = ":";

    // Oracle user provided configuration key. This is the secret for oraaccess.xml stored in a configuration file.
    protected const string ODP_CONFIG_KEY = "ODP";

    // Oracle user provided connect string key
    protected const string ODP_CONNSTR = "CONNECTIONSTRING";

    // Azure key/value pair for connect string
    protected const string AZURE_ODP_KEY = "ODP/";

    // Oci Url and Json Provider key/value pair for connect string
    protected const string JSON_ODP_KEY = "ODP" + ODPKEY_SEPARATOR;

    // Azure key for connect string
    internal const string AZURE_CONNSTR_KEY = AZURE_ODP_KEY + ODP_CONNSTR;

    // Oci Url and Json Provider key for connect string
    internal const string JSON_CONNSTR_KEY = JSON_ODP_KEY + ODP_CONNSTR;

    #region Oracle providers connect string key constants

    // User identity key
    protected const string COMMON_USER_KEY = "USER";

    // User password key
    protected const string COMMON_PASSW_KEY = "PASSWORD";

    // Connect descriptor key
    protected const string COMMON_CONNECTDESC_KEY = "CONNECT_DESCRIPTOR";

    // Config Time To Live key
    protected const string COMMON_CONFIGTIMETOLIVE_KEY = "CONFIG_TIME_TO_LIVE";

    // Chunk Migration Connection Timeout key
    internal const string ORACONN_CHUNK_MIG_CONN_TIMEOUT = "CHUNKMIGRATIONCONNECTIONTIMEOUT";

    // Server Connection Class for Database Resident Connection Pooling
    internal const string ORACONN_DRCP_CONN_CLASS = "DRCPCONNECTIONCLASS";

    // OCI Compartment
    internal const string ORACONN_OCI_COMPARTMENT = "OCICOMPARTMENT";

    // OCI Database
    internal const string ORACONN_OCI_DATABASE = "OCIDATABASE";

    // OCI IAM service endpoint url
    internal const string ORACONN_OCI_IAM_URL = "OCIIAMURL";

    // OCI Tenancy
    internal const string ORACONN_OCI_TENANCY = "OCITENANCY";

    // DB_EDITION name
    internal const string ORACONN_DB_EDITION_NAME = "DATABASEEDITIONNAME";

    // DB_WALLET password for PKI Authentication type
    internal const string ORACONN_PASSW_AUTH = "PASSWORDAUTHENTICATION";

    // TOKEN_AUTH
    internal const string ORACONN_TOKEN_AUTH = "TOKENAUTHENTICATION";

    // ORA_BINDBYNAME
    internal const string ORACONN_BIND_BY_NAME = "BINDBYNAME";

    // ORA_COMMANDTIMEOUT
    internal const string ORACONN_COMMAND_TIMEOUT = "COMMANDTIMEOUT";

    // ORA_CONNECTIONIDPREFIX
    internal const string ORACONN_CONNECTIONID_PREFIX = "CONNECTIONIDPREFIX";

    // ORA_FETCHSIZE
    internal const string ORACONN_FETCHSIZE = "FETCHSIZE";

    // ORA_MAXSTATEMENTCACHESIZE
    internal const string ORACONN_MAX_STMT_CACHESIZE = "MAXSTATEMENTCACHESIZE";

    // ORA_USECLIENTINITIATEDCQN
    internal const string ORACONN_USE_CLIENT_INITIATED_CQN = "USECLIENTINITIATEDCQN";

    // ORA_PIPELINING
    internal const string ORACONN_PIPELINING = "PIPELINING";

    // ORA_CLIENTRELOCATIONCONNECTIONTIMEOUT
    internal const string ORACONN_SERVICE_RELOC_CONN_TIMEOUT = "SERVICERELOCATIONCONNECTIONTIMEOUT";

    // Ssl wallet
    internal const string ORACONN_SSL_WALLET = "SSLWALLET";

    // Token file content
    internal const string ORACONN_ACCESS_TOKEN = "ACCESSTOKEN";

    #endregion Oracle providers connect string key constants

    #endregion Constants

    /// <summary>
    /// Set by the constructor and never reassigned here; derived classes cast it back to their own
    /// URL type.
    /// </summary>
    protected ProviderUrl m_providerUrl;
    /// <summary>
    /// Left null until the first read of UrlAuthentication, which fills it once through
    /// GetAuthentication.
    /// </summary>
    protected UrlAuth m_urlAuth;

    protected abstract UrlAuth GetAuthentication();

    internal abstract UrlProviderInfo GetConnectionInfo();

    internal abstract UrlProviderInfo GetSecretInfo();

    /// <summary>
    /// Gets the OpaqueString associated with the string containing the password.
    /// If the string containing the password is surrounded by double quotes, they are removed before creating the OpaqueString.
    /// </summary>
    /// <param name="passwStr">The string containing the password.</param>
    /// <returns>An OpaqueString.OpaqueString containing the password.</returns>
    internal static OracleOpaqueString GetOpaquePassw(string passwStr)
    {
      // if passw string starts and ends with double quotes, remove the doublequotes.
      if (passwStr.StartsWith("\"") && passwStr.EndsWith("\""))
        passwStr = passwStr.Trim('"');
      // Create OpaqueString with the password
      return OracleOpaqueString.NewOracleOpaqueString(passwStr);
    }

    /// <summary>
    /// Triggers a request to get a secret. Returns a boolean and the secret if it succeeds.
    /// </summary>
    internal static bool GetSecretFromSecretUrl(string secretUrlStr, out OracleOpaqueString opaqueSecret, bool bUseUrlProviderCache = false)
    {
      // Cleared first so every false return leaves the out value null.
      opaqueSecret = null;
      VaultPasswInfo passwInfo = null;

      // If this is a secret url, get the urlProviderType from the url,
      // else the password could be in the connect string, can't distinguish between the ODP and user's password. assume connectString
      UrlProviderType urlProviderType = ProviderUrl.GetUrlProviderType(secretUrlStr);
      // Only secret-type URLs are resolved; any other value is treated as a literal password, and
      // the method returns false so the caller decides.
      if (ConnectionString.IsUrlSecretType(urlProviderType))
      {
        // The cached path goes through the shared vault provider cache instead of building a new
        // provider.
        if (bUseUrlProviderCache)
        {
          passwInfo = ConnectionString.GetSecretFromODPVaultProvider(urlProviderType, secretUrlStr);
        }
        else
        {
          // A fresh provider serves one lookup and is then dropped.
          AbstractUrlProvider localProvider = ODPUrlProviderFactory.CreateProvider(urlProviderType, secretUrlStr, UrlProviderRequestType.PasswInfo, true, null);
          if (localProvider != null)
          {
            passwInfo = (VaultPasswInfo)localProvider.GetProviderInfo(UrlProviderRequestType.PasswInfo);
          }
          else
          {
            // Without a provider the value cannot be resolved, so it is reported as not a secret
            // URL.
            return false; // we don't go further if there is no provider
          }
        }

        // passwInfo is used without a null check, so both lookup paths must return a result for a
        // secret-type URL.
        opaqueSecret = passwInfo.Secret;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Constructs a new AbstractUrlProvider
    /// </summary>
    /// <param name="connStrUrl">The provider url that specifies the location of the provider.</param>
    protected AbstractUrlProvider(ProviderUrl connStrUrl)
    {
      m_providerUrl = connStrUrl;
      m_urlAuth = null;
    }

    /// <summary>
    /// Gets ProviderUrl (or derived class) value
    /// </summary>
    internal ProviderUrl ProviderUrl
    {
      get { return m_providerUrl; }
    }

    /// <summary>
    /// Gets ProviderType (or derived class) value
    /// </summary>
    internal UrlProviderType ProviderType
    {
      get { return ProviderUrl.UrlProviderType; }
    }

    /// <summary>
    /// Gets the Authentication if the connection string or configuration URL.  It will be one of several possible
    /// authentication types, including oracle native, Azure, and OCI.
    /// </summary>
    internal UrlAuth UrlAuthentication
    {
      get
      {
        // Lazy and not locked: two threads reading at once may each call GetAuthentication, and
        // the later result is kept.
        if (m_urlAuth == null)
          m_urlAuth = GetAuthentication();
        return m_urlAuth;
      }
    }

    /// <summary>
    /// Used in both driver and tnsnames providers to trace the resulting connection info
    /// </summary>
    /// <param name="connStrBuilder"></param>
    /// <param name="secureUrlConnStr"></param>
    /// <param name="userPasswKey"></param>
    /// <param name="proxyPasswKey"></param>
    protected static void TraceResultingConnStr(OracleConnectionStringBuilder connStrBuilder, string secureUrlConnStr, ConfigPasswKey userPasswKey, ConfigPasswKey proxyPasswKey)
    {
      // Only the private trace level logs this; the password keys are appended with empty values,
      // so the trace shows that a password was set but never its value.
      if (ProviderConfig.m_bTraceLevelPrivate)
      {
        string connString = connStrBuilder.ConnectionString;
        if (userPasswKey != ConfigPasswKey.Null)
          connString = connString + ";PASSWORD=";
        if (proxyPasswKey != ConfigPasswKey.Null)
          connString = connString + ";PROXY PASSWORD=";
        Trace.Write(OracleTraceLevel.Private, OracleTraceTag.URLProv, OracleTraceClassName.AbstractUrlProvider,
          OracleTraceFuncName.GetConnectionInfo, "Data received from url=" + secureUrlConnStr + "; Resulting connection string=" + connString);
      }
    }

    /// <summary>
    /// Gets user and proxy passwords from connection string using the user password key
    /// or the proxy password key; if the "PASSWORD" or "PROXY PASSWORD" key are not found in the connection string.
    /// If "PASSWORD" or "PROXY PASSWORD" key are found in the connection string, the "PASSWORD" and
    /// "PROXY PASSWORD" keyValue pairs are removed from the connection string.
    /// In either case the passwords are internally stored in OpaqueStrings, the OpaqueString may be empty.
    /// </summary>
    /// <param name="connStr">The string Oracle configuration parameters and their values.</param>
    /// <param name="outerKey">Outerkey used to get the connect string.</param>
    /// <param name="remoteConfigurationFiltering">If true, filtering container directories for TNS_ADMIN or TOKEN_LOCATION/WALLET_LOCATION</param>
    /// <param name="bTnsAdminInFileUrl">If true, indicates that the TNS_ADMIN parameter has been parsed at a higher level.</param>
    /// <param name="providerType">The provider which retrieved the connect string.</param>
    /// <param name="connProperties">This dictionary will be populated with the result of retrieving connection properties.</param>
    /// <param name="userPasswKey">This value will be set to the password key if we get the identity password from config info.</param>
    /// <param name="proxyPasswKey">This value will be set to the password key if we get the proxy identity password from config info.</param>
    /// <param name="userOpaquePassw">This opaque string is returned with the identity user password from the connection string or null.</param>
    /// <param name="proxyOpaquePassw">This opaque string is returned with the proxy user password from the connection string or null.</param>
    /// <returns>An OracleConnectionStringBuilder object: a connection string with no passwords.</returns>
    protected static OracleConnectionStringBuilder ProcessConnectionString(string connStr, string outerKey, bool remoteConfigurationFiltering, bool bTnsAdminInFileUrl, UrlProviderType providerType,
      out Dictionary<string, string> connProperties, out ConfigPasswKey userPasswKey, out ConfigPasswKey proxyPasswKey, out OracleOpaqueString userOpaquePassw, out OracleOpaqueString proxyOpaquePassw)
    {
      // Every out value is set before any work so that callers get a defined state on both the
      // empty path and the success path.
      connProperties = new Dictionary<string, string>();
      userPasswKey = ConfigPasswKey.Null;
      proxyPasswKey = ConfigPasswKey.Null;
      userOpaquePassw = null;
      proxyOpaquePassw = null;

      OracleConnectionStringBuilder connStrBuilder;

      if (!string.IsNullOrWhiteSpace(connStr))
      {
        try
        {
          // Trimmed first, because surrounding whitespace in fetched configuration should not
          // reach the builder's parser.
          connStrBuilder = new OracleConnectionStringBuilder(connStr.Trim());
          // Literal passwords are accepted only from Azure or secret-type providers; from any
          // other provider a password must resolve through a secret URL.
          bool bConfigType = providerType == UrlProviderType.Azure || ConnectionString.IsUrlSecretType(providerType);
          // Azure always gets the file security check, and other providers get it only when remote
          // filtering is off.
          bool bFileSecurityCheck = providerType == UrlProviderType.Azure ? true : !remoteConfigurationFiltering;

          // get passwords from connect string
          if (connStrBuilder.IsConnectionStringAttributeSet(COMMON_PASSW_KEY) &&
            !string.IsNullOrEmpty((string)connStrBuilder[COMMON_PASSW_KEY]))
          {
            try
            {
              // A secret URL is resolved first; the quoted literal path is used only when that
              // fails and the provider is a config type.
              if (!GetSecretFromSecretUrl((string)connStrBuilder[COMMON_PASSW_KEY], out userOpaquePassw) && bConfigType)
              {
                userOpaquePassw = GetOpaquePassw((string)connStrBuilder[COMMON_PASSW_KEY]);
              }
            }
            catch (Exception e)
            {
              // Any failure while resolving, such as a vault error, is rewrapped so the message
              // names only the key and never the value.
              throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
                OracleTraceClassName.AbstractUrlProvider.ToString(),
                OracleTraceFuncName.ProcessConnectionString.ToString(),
                OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'PASSWORD'"), e);
            }

            // Removed before validation, so the returned builder never holds the password, even
            // when the next step throws.
            connStrBuilder.Remove(COMMON_PASSW_KEY);
            if (userOpaquePassw != null && !userOpaquePassw.IsNull())
              userPasswKey = ConfigPasswKey.ODPConnStr;
            else
            {
              // A password that is present but cannot be resolved is rejected, not passed on
              // empty.
              throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
                OracleTraceClassName.AbstractUrlProvider.ToString(),
                OracleTraceFuncName.ProcessConnectionString.ToString(),
                OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'PASSWORD'"));
            }
          }

          // Get Proxy Password from passed connect string
          if (connStrBuilder.IsConnectionStringAttributeSet("PROXY PASSWORD") &&
            !string.IsNullOrEmpty((string)connStrBuilder["PROXY PASSWORD"]))
          {
            try
            {
              // Same rule as PASSWORD: secret URL first, then the literal value only for
              // config-type providers.
              if (!GetSecretFromSecretUrl((string)connStrBuilder["PROXY PASSWORD"], out proxyOpaquePassw) && bConfigType)
              {
                proxyOpaquePassw = GetOpaquePassw((string)connStrBuilder["PROXY PASSWORD"]);
              }
            }
            catch (Exception proxyE)
            {
              throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
                OracleTraceClassName.AbstractUrlProvider.ToString(),
                OracleTraceFuncName.ProcessConnectionString.ToString(),
                OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'PROXY PASSWORD'"), proxyE);
            }
            // Removed here so only the opaque string keeps the proxy password.
            connStrBuilder.Remove("PROXY PASSWORD");
            if (proxyOpaquePassw != null && !proxyOpaquePassw.IsNull())
              proxyPasswKey = ConfigPasswKey.ODPConnStr;
            else
            {
              throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
                OracleTraceClassName.AbstractUrlProvider.ToString(),
                OracleTraceFuncName.ProcessConnectionString.ToString(),
                OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'PROXY PASSWORD'"));
            }

          }

          // Skipped when a higher level has already parsed TNS_ADMIN from the file URL.
          if (!bTnsAdminInFileUrl && connStrBuilder.IsConnectionStringAttributeSet("TNS_ADMIN") &&
            !string.IsNullOrEmpty((string)connStrBuilder["TNS_ADMIN"]))
          {
            // With remote filtering on, any directory coming from remote configuration is refused
            // outright; without it, the path must pass the file security check.
            if (remoteConfigurationFiltering ||
              !HelperClass.CheckForFileSecurity((string)connStrBuilder["TNS_ADMIN"], "TNS_ADMIN"))
            {
              throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
                OracleTraceClassName.AbstractUrlProvider.ToString(),
                OracleTraceFuncName.ProcessConnectionString.ToString(),
                OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'TNS_ADMIN'"));
            }
          }

          if (connStrBuilder.IsConnectionStringAttributeSet("WALLET_LOCATION") &&
            !string.IsNullOrEmpty((string)connStrBuilder["WALLET_LOCATION"]))
          {
            try
            {
              // A secret-URL wallet is kept inline as base64 content in connProperties and removed
              // from the string; a plain path stays and must pass the same filtering rule as
              // TNS_ADMIN.
              if (GetSecretFromSecretUrl((string)connStrBuilder["WALLET_LOCATION"], out OracleOpaqueString wallet))
              {
                string myWallet = wallet.GetString();
                // If this is a bad string this conversion will throw
                Convert.FromBase64String(myWallet);
                connProperties.Add(ORACONN_SSL_WALLET, myWallet);
                connStrBuilder.Remove("WALLET_LOCATION");
              }
              else if (remoteConfigurationFiltering ||
                !HelperClass.CheckForFileSecurity((string)connStrBuilder["WALLET_LOCATION"], "WALLET_LOCATION"))
              {
                // This throw is caught just below and wrapped again with the same error code.
                throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
                  OracleTraceClassName.CommonConfigProvider.ToString(),
                  OracleTraceFuncName.GetConnectionInfo.ToString(),
                  OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'WALLET_LOCATION'"));
              }
            }
            catch (Exception e)
            {
              throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
                OracleTraceClassName.CommonConfigProvider.ToString(),
                OracleTraceFuncName.GetConnectionInfo.ToString(),
                OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'WALLET_LOCATION'"), e);
            }
          }

          if (connStrBuilder.IsConnectionStringAttributeSet("TOKEN_LOCATION") &&
           !string.IsNullOrEmpty((string)connStrBuilder["TOKEN_LOCATION"]))
          {
            try
            {
              // Same scheme as the wallet: secret content is validated as base64 and moved to
              // ACCESSTOKEN; a plain path must pass the filter.
              if (GetSecretFromSecretUrl((string)connStrBuilder["TOKEN_LOCATION"], out OracleOpaqueString token))
              {
                string myStrToken = token.GetString();
                // If this is a bad string this conversion will throw
                Convert.FromBase64String(myStrToken);
                connProperties.Add(ORACONN_ACCESS_TOKEN, myStrToken);
                connStrBuilder.Remove("TOKEN_LOCATION");
              }
              else if (remoteConfigurationFiltering ||
                !HelperClass.CheckForFileSecurity((string)connStrBuilder["TOKEN_LOCATION"], "TOKEN_LOCATION"))
              {
                throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
                  OracleTraceClassName.CommonConfigProvider.ToString(),
                  OracleTraceFuncName.GetConnectionInfo.ToString(),
                  OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'TOKEN_LOCATION'"));
              }
            }
            catch (Exception e)
            {
              throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
                OracleTraceClassName.CommonConfigProvider.ToString(),
                OracleTraceFuncName.GetConnectionInfo.ToString(),
                OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'TOKEN_LOCATION'"), e);
            }
          }
        }
        catch (Exception e)
        {
          // The outer wrap names the outer key, so the error shows which configured connection
          // string failed. An inner OracleException ends up as its inner exception.
          throw new OracleException(ResourceStringConstants.ODP_INVALID_VALUE,
            OracleTraceClassName.AbstractUrlProvider.ToString(),
            OracleTraceFuncName.ProcessConnectionString.ToString(),
            OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, "'" + outerKey + " ConnectionString'"), e);
        }
      }
      else
        connStrBuilder = new OracleConnectionStringBuilder();

      // An empty or whitespace input gives an empty builder, with all outputs unset and no error.
      return connStrBuilder;
    }

    /// <summary>
    /// Any request type other than ConnectInfo is treated as a secret request.
    /// </summary>
    internal UrlProviderInfo GetProviderInfo(UrlProviderRequestType requestType)
    {
      if (requestType == UrlProviderRequestType.ConnectInfo)
        return GetConnectionInfo();
      else
        return GetSecretInfo();
    }

  }
}
