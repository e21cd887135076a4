using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

using Oracle.ManagedDataAccess.Client;
using OracleInternal.Security;

namespace OracleInternal.Common
{
  /// <summary>
  /// Base for remote configuration and secret source urls. Instances are compared by Compare and
  /// identified by UrlProviderUniqueID so matching urls can share a cached provider.
  /// </summary>
  internal abstract class ProviderUrl
  {
    // Provider Url Labels
    protected const string PROVIDER_SEPARATOR         = "://";
    protected const string ODP_AZCONFIG_LABELNAME     = "config-azure";
    protected const string ODP_OCICONFIG_LABELNAME    = "config-ociobject";
    protected const string ODP_AZVAULTCONFIG_LABELNAME= "config-azurevault";
    protected const string ODP_OCIVAULTCONFIG_LABELNAME="config-ocivault";
    protected const string ODP_FILECONFIG_LABELNAME   = "config-file";
    protected const string ODP_AZCONFIG_LABEL         = ODP_AZCONFIG_LABELNAME + PROVIDER_SEPARATOR;
    protected const string ODP_OCICONFIG_LABEL        = ODP_OCICONFIG_LABELNAME + PROVIDER_SEPARATOR;
    protected const string ODP_FILECONFIG_LABEL       = ODP_FILECONFIG_LABELNAME + PROVIDER_SEPARATOR;
    protected const string ODP_AZVAULT_LABELNAME      = "config-azurevault";
    protected const string ODP_OCIVAULT_LABELNAME     = "config-ocivault";

    /// <summary>
    /// These hold the same text as ODP_AZVAULTCONFIG_LABELNAME and ODP_OCIVAULTCONFIG_LABELNAME, so
    /// the two pairs must be kept in step.
    /// </summary>
    internal const string ODP_AZVAULT_LABEL           = ODP_AZVAULT_LABELNAME + PROVIDER_SEPARATOR;
    internal const string ODP_OCIVAULT_LABEL          = ODP_OCIVAULT_LABELNAME + PROVIDER_SEPARATOR;

    protected const char NAME_SEPARATOR       = '/';
    protected const string NAME_SEPARATOR_STR = "/";
    internal const char OPTIONS_SEPARATOR     = '?';
    internal const string IN_OPTIONS_SEPARATOR= "&";
    internal const char URL_SEGMENT_SEPARATOR = '.';
    internal const string COMMON_AUTH_PARAM   = "AUTHENTICATION";
    internal const string COMMON_KEY_PARAM    = "KEY";
    internal const string SECURE_URL_KEY      = "SECURE CONNSTR";
    internal const string PROVIDER_REQUEST_TYPE = "REQUESTTYPE";
    internal const string PROVIDER_CONN_FILTERING = "PROVIDERFILTERING";

    // The hash key is for connection string + request type + filtering
    protected int              m_userProvidedUrlHashCode;
    // the user provided connection url
    protected string           m_userProvidedUrlSource;
    // the user provided url options
    protected OracleOpaqueString m_opaqueUrlOptions;
    // SECURE connection string
    protected string           m_secureConnStr;
    // connection unique id. This includes the hashkey and additional parameters
    // that should be added to distiguesh providers
    // i.e. CONN STRING + PROVIDERFILTERING + SECURE CONNECT STRING
    protected string           m_urlConnStrID;

    protected UrlProviderType m_providerType;
    // authentication, security, wallet parameters
    protected Dictionary<string, object> m_authParameters;
    // request type
    protected UrlProviderRequestType m_requestType;
    // filtering state
    protected bool m_bFiltering;
    // mandatory connection key
    protected string m_connKey;


    protected abstract string GetSecureUrlStr();
    protected abstract bool CompareUrl(ProviderUrl otherUrl);

    // return the provider type
    internal static UrlProviderType GetUrlProviderType(string userProvidedUrl)
    {
      // Null, empty or blank input is treated as an ordinary connection string, not as a remote
      // source.
      if (string.IsNullOrWhiteSpace(userProvidedUrl))
        return UrlProviderType.Standard;

      string urlStr = userProvidedUrl.TrimStart();
      if (urlStr.StartsWith(ODP_AZCONFIG_LABEL, StringComparison.InvariantCultureIgnoreCase))
        return UrlProviderType.Azure;
      if (urlStr.StartsWith(ODP_OCICONFIG_LABEL, StringComparison.InvariantCultureIgnoreCase))
        return UrlProviderType.OCI;
      if (urlStr.StartsWith(ODP_FILECONFIG_LABEL, StringComparison.InvariantCultureIgnoreCase))
        return UrlProviderType.File;
      if (urlStr.StartsWith(ODP_AZVAULT_LABEL, StringComparison.InvariantCultureIgnoreCase))
        return UrlProviderType.Secret_Azure;
      if (urlStr.StartsWith(ODP_OCIVAULT_LABEL, StringComparison.InvariantCultureIgnoreCase))
        return UrlProviderType.Secret_OCI;
      else
        return UrlProviderType.Standard;
    }

    // return the provider type - char sequence so as to avoid initial connstr in managed driver
    internal static UrlProviderType GetUrlProviderType(char[] userProvidedUrl)
    {
      // This overload checks the raw characters so the connection string never has to be built as
      // a string. Unlike the string overload it does not skip leading whitespace.
      if (userProvidedUrl == null || userProvidedUrl.Length == 0)
        return UrlProviderType.Standard;

      if (charsStartWith(userProvidedUrl, ODP_AZCONFIG_LABEL))
        return UrlProviderType.Azure;
      if (charsStartWith(userProvidedUrl, ODP_OCICONFIG_LABEL))
        return UrlProviderType.OCI;
      if (charsStartWith(userProvidedUrl, ODP_FILECONFIG_LABEL))
        return UrlProviderType.File;
      if (charsStartWith(userProvidedUrl, ODP_AZVAULT_LABEL))
        return UrlProviderType.Secret_Azure;
      if (charsStartWith(userProvidedUrl, ODP_OCIVAULT_LABEL))
        return UrlProviderType.Secret_OCI;
      else
        return UrlProviderType.Standard;
    }
    // This method is used only in GetUrlProviderType and is optimizing the type comparisons as we use char[]
    private static bool charsStartWith(char[] chars, string label)
    {
      // A buffer shorter than the label cannot match, and this check keeps the loop below within
      // bounds.
      if (chars.Length < label.Length)
        return false;
      for (int i = 0; i < label.Length; i++)
      {
        // Each character is lowered on both sides, so the match is case-insensitive to the same
        // extent as the string overload.
        if (char.ToLower(chars[i]) != char.ToLower(label[i]))
          return false;
      }
      return true;
    }

    // return provider url hash key from the user provided connection string
    internal static int GetCachedHashKey(string  userProvidedConnStr,
                                         UrlProviderRequestType requestType,
                                         bool bRemoteConfigurationFiltering)
    {
      return (string.Format("{0};{1}={2};{3}={4}", userProvidedConnStr, PROVIDER_REQUEST_TYPE,
                requestType, PROVIDER_CONN_FILTERING, bRemoteConfigurationFiltering)).GetHashCode();
    }

    // returns the url without specific provider prefix
    internal static string RemoveProviderPrefix(UrlProviderType urlProviderType, string url)
    {
      // Only the label length is removed and the text is not checked first, so the caller must
      // pass a url that begins with the matching label. A Standard url comes back unchanged.
      switch (urlProviderType)
      {
        case UrlProviderType.Azure:
          url = url.Remove(0, ODP_AZCONFIG_LABEL.Length);
          break;
        case UrlProviderType.OCI:
          url = url.Remove(0, ODP_OCICONFIG_LABEL.Length);
          break;
        case UrlProviderType.File:
          url = url.Remove(0,ODP_FILECONFIG_LABEL.Length);
          break;
        case UrlProviderType.Secret_Azure:
          url = url.Remove(0,ODP_AZVAULT_LABEL.Length);
          break;
        case UrlProviderType.Secret_OCI:
          url =  url.Remove(0,ODP_OCIVAULT_LABEL.Length);
          break;
      }
      return url;
    }

    // extract url source and options source from user provided url
    internal static bool ExtractUrlInfo(UrlProviderType urlProviderType, string userProvidedUrl,
      out string urlSource, out string urlOptions, out string userProvidedUrlSource, out OracleOpaqueString opaqueUrlOptions)
    {

      // Everything from the first '?' onward, including the '?', counts as options. The part
      // before it is the source.
      int optionsSep = userProvidedUrl.IndexOf(OPTIONS_SEPARATOR);
      if (optionsSep == -1)
      {
        userProvidedUrlSource = userProvidedUrl;
        urlOptions = null;
        opaqueUrlOptions = null;

        // cleanup the url from optional provider 'config-xxxy://' information
        urlSource = RemoveProviderPrefix(urlProviderType, userProvidedUrlSource.TrimStart());
        // False means the url had no options, and all the option outputs are null.
        return false;
      }
      else
      {
        // The substring keeps the '?', so it is never empty here and the IsNullOrEmpty branch
        // cannot be reached. If the url is "x?" or "x? ", urlOptions keeps that text but no opaque
        // copy is made.
        urlOptions = userProvidedUrl.Substring(optionsSep);
        userProvidedUrlSource = userProvidedUrl.Substring(0, optionsSep);
        if (string.IsNullOrEmpty(urlOptions))
        {
          urlOptions = null;
          opaqueUrlOptions = null;
        }
        else if (string.IsNullOrWhiteSpace(urlOptions))
        {
          opaqueUrlOptions = null;
        }
        else
        {
          // The options may carry credentials, so they are kept as an opaque string rather than as
          // plain text on the instance.
          opaqueUrlOptions = OracleOpaqueString.NewOracleOpaqueString(urlOptions);
        }
       
        // cleanup the url from optional provider 'config-xxxy://' information
        urlSource = RemoveProviderPrefix(urlProviderType, userProvidedUrlSource.TrimStart());
        return true;
      }
    }

    // parse user provided url based on providerType from the factory
    internal static ProviderUrl ParseUrl(UrlProviderType  providerType,
                                         string userProvidedUrl,
                                         UrlProviderRequestType requestType,
                                         bool bRemoteConfigurationFiltering,
                                         string connTnsAdmin)
    {
      // Returns null for Standard or any type not listed, so callers must check for null.
      switch (providerType)
      {
        case UrlProviderType.Azure:
          return AzureConfigUrl.Parse (userProvidedUrl, requestType, bRemoteConfigurationFiltering);
        case UrlProviderType.OCI:
          return OciConfigUrl.Parse(userProvidedUrl, requestType, bRemoteConfigurationFiltering);
        case UrlProviderType.File:
          return FileConfigUrl.Parse(userProvidedUrl, requestType, bRemoteConfigurationFiltering, connTnsAdmin);
        case UrlProviderType.Secret_Azure:
          return AzureSecretUrl.Parse(userProvidedUrl, requestType, bRemoteConfigurationFiltering);
        case UrlProviderType.Secret_OCI:
          return OciSecretUrl.Parse (userProvidedUrl, requestType, bRemoteConfigurationFiltering);
        default: return null;
      }
    }

    // parse the url options in urlStr to separate URL source specific parameters
    // and provider specific parameters.
    // keyParameterList and authParameterList specify what params to extract in source and auth param dictionary
    internal static void ParseUrlOptions(string urlSource,           // url source
                                         string optionsStr,          // options information in url
                                         string[] keyParameterList,  // url source specific params
                                         string[] authParameterList, // url Authentication specific params
                                         string[] securityAuthParameterList, // url security params
                                         string[] acceptableParameterList,  // if we should only accept certain parameters
                                         out Dictionary<string, string> sourceParameterValues, // extracted source parameters
                                         out Dictionary<string, object> authParameterValues)   // extracted auth,sec,wallet parameters
    {
      sourceParameterValues = new Dictionary<string, string>();
      authParameterValues = new Dictionary<string, object>();

      // url has no parameters. Just return.
      if (string.IsNullOrWhiteSpace(optionsStr))
        return;

      // Example optionsStr: "?region=us-phoenix-1&tenancy=phx&user=phx";
      NameValueCollection nvc = HttpUtility.ParseQueryString(optionsStr);
      string value;
      // Keys are upper-cased with the invariant culture and the lists hold upper-case names. Auth
      // parameters take precedence over key parameters, and anything else fails only when an
      // acceptable list is given.
      foreach (string key in nvc)
      {
        // A segment with no '=', such as "?abc", gives a null key and is rejected here.
        if (string.IsNullOrEmpty(key))
        {
          throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(
                                      ResourceStringConstants.ODP_INVALID_VALUE,
                                      urlSource));
        }

        // normalize the options
        string tmpKey = key.ToUpperInvariant();

        // find '?authentication specific params'
        if (Array.IndexOf(authParameterList, tmpKey) >= 0)
        {
          // Only the first value of a repeated key is kept. Repeats inside one key's value, which
          // ParseQueryString joins with commas, are still returned by Get.
          if (!authParameterValues.ContainsKey(tmpKey))
          {
            value = nvc.Get(key);
            // Blank values are dropped, so a parameter given with no value behaves as if it were
            // absent.
            if (!string.IsNullOrWhiteSpace(value))
            {
              // Security parameters are wrapped as opaque strings and every other auth parameter
              // is stored as a trimmed string. CompareAuthParameters casts on this basis.
              if (Array.IndexOf(securityAuthParameterList, tmpKey) >= 0)
              {
                authParameterValues.Add(tmpKey, OracleOpaqueString.NewOracleOpaqueString(value.Trim()));
              }
              else
              {
                authParameterValues.Add(tmpKey, value.Trim());
              }
            }
          }// else skip.
        }

        // find '?keyparameter' and extracting azure or oci specific
        // fully qualified names
        else if (keyParameterList != null && 
                 Array.IndexOf(keyParameterList, tmpKey) >= 0)
        {
          if (!sourceParameterValues.ContainsKey(tmpKey))
          {
            value = nvc.Get(key);
            // Key parameter values are not trimmed, unlike auth values, and only empty values are
            // dropped.
            if (!string.IsNullOrEmpty(value))
              sourceParameterValues.Add(tmpKey, value);
          }// else skip.
        }
        // reject parameters that are not in the acceptable list
        else
        {
          // With a null acceptable list, unknown parameters are ignored without error.
          if (acceptableParameterList != null && 
              Array.IndexOf(acceptableParameterList, tmpKey) < 0)
          {
            throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(
                                        ResourceStringConstants.CONFIG_INVALID_URL_PARAMETER,
                                        key));
          }
        }
      }// foreach-key
    }

    // Creates an uri as is, or with the 'https://' scheme added
    internal static bool TryCreateUri(string urlString, 
                                      out Uri uri)
    {
      // try to create Uri as is, or add 'https://' and try to create Uri
      if (Uri.TryCreate(urlString, UriKind.Absolute, out uri) ||
          Uri.TryCreate("https://" + urlString, UriKind.Absolute, out uri))
      {
        return true;
      }
      return false;
    }

    // Creates an uri with various parameters to be overriden
    internal static bool TryCreateUri(string urlString, 
                                      out Uri uri,
                                      string scheme = null,
                                      int port = -1)
    {
      // Any failure from UriBuilder, such as a malformed string or an invalid port, is reported as
      // false with a null uri and is not thrown.
      try
      {
        // try to create Uri as is, or add 'https://' and try to create Uri
        UriBuilder uriBuilder = urlString.Contains(Uri.SchemeDelimiter)
          ? new UriBuilder(urlString)
          : new UriBuilder((string.IsNullOrEmpty(scheme) ? Uri.UriSchemeHttps : scheme) + Uri.SchemeDelimiter + urlString);
        if (string.IsNullOrEmpty(uriBuilder.Scheme))
        {
          // If port and scheme are set, override the scheme
          uriBuilder.Scheme = string.IsNullOrEmpty (scheme) ? Uri.UriSchemeHttps : scheme;
        }
       
        // Zero or a negative port leaves the builder's own port unchanged.
        if (port > 0)
        {
          uriBuilder.Port = port;
        }

        uri = uriBuilder.Uri;
        return true;
      }
      catch (Exception)
      {
        uri = null;
        return false;
      }
    }

    // constructor
    internal ProviderUrl(string userProvidedConnStr,
                         string userProvidedUrlSource,
                         OracleOpaqueString opaqueUrlOptions,
                         string connKey,
                         Dictionary<string, object> authParameters,
                         UrlProviderRequestType requestType,
                         bool bFiltering)
    {
      // Any class deriving from this must set m_providerType, because this constructor leaves it
      // at its default value.
      m_userProvidedUrlHashCode = GetCachedHashKey(userProvidedConnStr,
                                                   requestType,
                                                   bFiltering);
      m_userProvidedUrlSource = userProvidedUrlSource;
      m_opaqueUrlOptions = opaqueUrlOptions;
      m_connKey = connKey;
      m_authParameters = authParameters;
      m_requestType = requestType;
      m_bFiltering = bFiltering;
    }

    internal string UserProvidedUrlStr
    {
      get
      {
        string urlOptions = null;
        if (m_opaqueUrlOptions != null)
        {
          urlOptions = m_opaqueUrlOptions.GetString();
        }

        if (urlOptions != null)
        {
          // Options are stored with their leading '?', so joining the two parts rebuilds the url
          // exactly as the user gave it.
          return m_userProvidedUrlSource + urlOptions;
        }
        return m_userProvidedUrlSource;
      }
    }

    internal UrlProviderType UrlProviderType
    {
      get { return m_providerType; }
    }

    internal UrlProviderRequestType RequestType
    {
      get { return m_requestType; }
    }

    internal bool RemoteConfigurationFiltering
    {
      get { return m_bFiltering; }
    }

    internal string UrlProviderName
    {
      get { return m_providerType.ToString();}
    }

    internal int UrlProviderHashKey
    {
      get { return m_userProvidedUrlHashCode; }
    }

    internal string ConnectionKey
    {
      get { return m_connKey; }
    }

    internal Dictionary<string,object> AuthParameters 
    {
      get { return m_authParameters; }
    }

    internal bool IsJsonConfigType
    {
      get
      {
        // Only OCI object and file sources are treated as JSON. Azure and both vault types are
        // not.
        if (m_providerType == UrlProviderType.OCI || 
            m_providerType == UrlProviderType.File)
          return true;
        return false;
      }
    }

    // computes secure connection string once only
    // 1. the derived classes will have to refine the url and produce
    //    source specific equivalent connection string.
    // 2. make connection string secure by removing sensitive content.
    // 3. add all author,security,wallet parameters to the basic
    //    source url.
    internal virtual string SecureUrlConnStr
    {
      // The string is computed on first use and then cached. If GetSecureUrlStr returns an empty
      // string it will be recomputed on every access.
      get
      {
        // calculate the secure connection string
        if (string.IsNullOrEmpty(m_secureConnStr))
        {
          // the derived classes will have to refine the source url, 
          // make sensitive informaiton secure, and append all parameter set info
          m_secureConnStr = GetSecureUrlStr();
        }
        return m_secureConnStr;
      }
    }
    
    internal string UrlProviderUniqueID
    {
      get
      {
        // return helper unique id used for tracing
        if (string.IsNullOrEmpty(m_urlConnStrID))
        {
          // For example, hash key 123 gives "123;SECURE CONNSTR=<secure
          // url>;PROVIDERFILTERING=False". Only the masked url goes into this id, never the raw
          // options.
          m_urlConnStrID = string.Format("{0};{1}={2};{3}={4}", UrlProviderHashKey,
                    SECURE_URL_KEY, SecureUrlConnStr, PROVIDER_CONN_FILTERING, m_bFiltering);
        }
        return m_urlConnStrID;
      }
    }

    // helper method to create part of secure connect string using security
    // authentication, security, and wallet parameters
    protected string GetSecureAuthStr(string[] secureAuthParamList, bool bAddedOption)
    {
      string secureStr = string.Empty;

      // unroll parameters and append depending on authentication and other params
      foreach (KeyValuePair<string, object> item in m_authParameters)
      {
        // Parameters not in the secure list are written in plain text. Secure ones are replaced by
        // their hash code so their values never appear in the result.
        if (Array.IndexOf(secureAuthParamList, item.Key) < 0)
        {
          // bAddedOption tells whether the caller's string already has a '?'. The first appended
          // pair starts with '?' and every later pair starts with '&'. The order of the pairs
          // follows the order in which the dictionary enumerates them.
          if (!bAddedOption)
          {
            secureStr = string.Format("{0}{1}{2}={3}", secureStr, OPTIONS_SEPARATOR, item.Key, item.Value);
            bAddedOption = true;
          }
          else
          {
            secureStr = string.Format("{0}{1}{2}={3}", secureStr, IN_OPTIONS_SEPARATOR, item.Key, item.Value);
          }
        }
        else
        {
          // hash the secure parameters so as to connection is secure
          if (!bAddedOption)
          {
            secureStr = string.Format("{0}{1}{2}={3}", secureStr, OPTIONS_SEPARATOR, item.Key, item.Value.GetHashCode());
            bAddedOption = true;
          }
          else
          {
            secureStr = string.Format("{0}{1}{2}={3}", secureStr, IN_OPTIONS_SEPARATOR, item.Key, item.Value.GetHashCode());
          }
        }
      }
      return secureStr;
    }

    // helper method to compare and contract specific authentication/security/wallet parameters.
    protected bool CompareAuthParameters(string[] authParamList,
                                        string[] secureAuthParamList,
                                        Dictionary<string, object> otherAuthParameters)

    {
      // go through various authentication, comon auth and wallet parameters
      // and if one of them different them return Compare=False
      foreach (string item in authParamList)
      {
        // this url has param, and the other url does not
        if (m_authParameters.ContainsKey(item) && !otherAuthParameters.ContainsKey(item))
          return false;

        // this url does not have the param, and the other has
        if (!m_authParameters.ContainsKey(item) && otherAuthParameters.ContainsKey(item))
          return false;

        // if both urls has the same parameter, compare
        if (m_authParameters.ContainsKey(item) && otherAuthParameters.ContainsKey(item))
        {
          // Secure values are compared only by their opaque hash codes. The casts here depend on
          // ParseUrlOptions having stored secure keys as OracleOpaqueString and all other keys as
          // string.
          if (Array.IndexOf(secureAuthParamList, item) >= 0) // is it secure info?
          {
            // compare hashed secure information
            OracleOpaqueString thisAuthParam = (OracleOpaqueString)m_authParameters[item];
            OracleOpaqueString thatAuthParam = (OracleOpaqueString)otherAuthParameters[item];
            if (thisAuthParam.GetHashCode() != thatAuthParam.GetHashCode())
              return false;
          }
          else // normal auth param
          {
            // This is an ordinal-aware, case-sensitive comparison, so values that differ only in
            // case count as different.
            if (string.Compare((string)m_authParameters[item],
                               (string)otherAuthParameters[item]) != 0)
            {
              return false;
            }
          }
        }
      }
      return true;
    }

    // Comparer

    // compares the fundamental attributes of ProviderUrl
    internal bool Compare(object other)
    {
      // if not provider url - done
      if (!(other is ProviderUrl))
        return false;
      ProviderUrl otherUrl = (ProviderUrl)other;

      // compare hash key from initial conn string.
      if (m_userProvidedUrlHashCode != otherUrl.m_userProvidedUrlHashCode)
        return false;

      // compare provider type
      if (m_providerType != otherUrl.m_providerType)
        return false;

      // compare url source
      if (string.Compare(m_userProvidedUrlSource, otherUrl.m_userProvidedUrlSource) != 0)
        return false;

      // compare connection keys
      if (string.Compare(m_connKey, otherUrl.m_connKey) != 0)
        return false;

      // compare url options
      if (m_opaqueUrlOptions != null && otherUrl.m_opaqueUrlOptions == null)
        return false;
      if (m_opaqueUrlOptions == null && otherUrl.m_opaqueUrlOptions != null)
        return false;
      if (m_opaqueUrlOptions != null && otherUrl.m_opaqueUrlOptions != null)
      {
        // Options are compared only through the opaque hash codes, so their plain text is never
        // exposed while comparing.
        if (m_opaqueUrlOptions.GetHashCode() != otherUrl.m_opaqueUrlOptions.GetHashCode())
        {
          return false;
        }
      }

      // compare requestType
      if (m_requestType != otherUrl.m_requestType)
        return false;

      // compare filtering state
      if (m_bFiltering != otherUrl.m_bFiltering)
        return false;

      return CompareUrl(otherUrl);
        
    }
  }
}
