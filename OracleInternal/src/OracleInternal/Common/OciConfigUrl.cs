/*
 * Turns a config-ociobject URL into an object that locates a configuration in OCI Object Storage
 * by region, namespace, bucket and object name, along with an optional key, OCI authentication
 * options and optional webhook listener settings. The static constructor builds the parameter-name
 * lists. Parse validates the /n/<namespace>/b/<bucket>/o/<name> path and reads the options. It
 * takes the region from the OCI_REGION option or else derives it from the host through GetRegion,
 * then passes the results to the constructor. ListenerResourceId and ListenerPrefix build and
 * cache notification strings on first use. GetSecureUrlStr rebuilds a URL string from the stored
 * parts, and CompareUrl checks two parsed URLs field by field.
 */
using System;
using System.Collections.Generic;

using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Common
{
    internal class OciConfigUrl : ConfigUrl
    {
        // 'ActiveBucketResourceId' to extract the namespace, bucket name and object name(configuration name).
        private const string OCI_SEPARATOR_NAMESPACE = "n/";
        private const string OCI_SEPARATOR_BUCKETNAME = "b/";
        private const string OCI_SEPARATOR_OBJECTNAME = "o/";

        // authentication/authorization url parameters.
        internal const string OCI_AUTH_PROFILE_PARAM = "OCI_PROFILE";
        internal const string OCI_AUTH_TENANTID_PARAM = "OCI_TENANCY";
        internal const string OCI_AUTH_USERID_PARAM = "OCI_USER";
        internal const string OCI_AUTH_FINGERPRINT_PARAM = "OCI_FINGERPRINT";
        internal const string OCI_AUTH_PRIVATEKEY_PARAM = "OCI_KEY_FILE";
        internal const string OCI_AUTH_PASSPHRASE_PARAM = "OCI_PASS_PHRASE";
        internal const string OCI_REGION_PARAM = "OCI_REGION";

        // oci endpoint
        internal const string OCI_REGION_PREFIX = "objectstorage.";
        /// <summary>
        /// GetRegion accepts a host only if it matches this prefix plus postfix form or ends with
        /// the dedicated postfix.
        /// </summary>
        internal const string OCI_REGION_POSTFIX = ".oraclecloud.com";
        internal const string OCI_REGION_DEDICATED_POSTFIX = ".oci.customer-oci.com";

        // webhook listener url parameters.
        internal const string WEBHOOK_EVENT_LISTENER_PATH = "EVENT_LISTENER_PATH";
        // listener port.
        internal const string WEBHOOK_EVENT_LISTENER_PORT = "EVENT_LISTENER_PORT";

        /// <summary>
        /// These static arrays are filled once, by the static constructor, and are shared by all
        /// instances.
        /// </summary>
        internal static string[] UrlAuthParamList;
        internal static string[] UrlSecureAuthParamList;
        internal static string[] UrlKeyParamList;
        internal static string[] UrlAcceptableParamList;
        internal static string[] SecretAuthParamList;
        internal static string[] EventListenerParamList;
        static OciConfigUrl()
        {
            // url key, auth and acceptable params list.
            UrlKeyParamList = new string[] { COMMON_KEY_PARAM, 
                                             WEBHOOK_EVENT_LISTENER_PATH, WEBHOOK_EVENT_LISTENER_PORT
                                           };
            UrlAuthParamList = new string[] { COMMON_AUTH_PARAM, OCI_AUTH_PROFILE_PARAM, OCI_AUTH_TENANTID_PARAM, OCI_AUTH_USERID_PARAM, OCI_AUTH_FINGERPRINT_PARAM,
                                              OCI_AUTH_PRIVATEKEY_PARAM, OCI_AUTH_PASSPHRASE_PARAM, OCI_REGION_PARAM
                                            };
            UrlSecureAuthParamList = new string[] { OCI_AUTH_FINGERPRINT_PARAM, OCI_AUTH_PRIVATEKEY_PARAM, OCI_AUTH_PASSPHRASE_PARAM };
            EventListenerParamList = new string[] { WEBHOOK_EVENT_LISTENER_PATH, WEBHOOK_EVENT_LISTENER_PORT };

            // The acceptable list is the key list followed by the auth list, 3 + 8 = 11 names
            // here.
            UrlAcceptableParamList = new string[UrlKeyParamList.Length + UrlAuthParamList.Length];

            UrlKeyParamList.CopyTo(UrlAcceptableParamList, 0);
            UrlAuthParamList.CopyTo(UrlAcceptableParamList, UrlKeyParamList.Length);


            // 'METHOD' replaces the common auth param in the secret list.
            List<string> secretParamList = new List<string>();
            // "METHOD" stands in for COMMON_AUTH_PARAM, so the list holds "METHOD" plus the other
            // seven auth names.
            secretParamList.Add("METHOD");
            foreach (string s in UrlAuthParamList)
            {
                if (String.Compare(s, ConfigUrl.COMMON_AUTH_PARAM) != 0)
                    secretParamList.Add(s);
            }
            SecretAuthParamList = secretParamList.ToArray();
        }

        // oci region
        private static string GetRegion(string regionHost)
        {
            // objectstorage.<region identifier>.oraclecloud.com
            if (regionHost.StartsWith(OCI_REGION_PREFIX) && regionHost.EndsWith(OCI_REGION_POSTFIX))
            {
                // Example: "objectstorage.r1.oraclecloud.com" loses the prefix here to give
                // "r1.oraclecloud.com", then the postfix below to give "r1".
                string region = regionHost.Remove(0, OCI_REGION_PREFIX.Length);
                // This also catches a host with no region, such as
                // "objectstorage.oraclecloud.com": after the prefix is removed, "oraclecloud.com"
                // has 15 characters, which is not longer than the 16-character postfix, so it
                // throws.
                if (string.IsNullOrWhiteSpace(region) || region.Length <= OCI_REGION_POSTFIX.Length)
                    throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, regionHost));

                // strip the trailing oci region postfix
                region = region.Remove(region.Length - OCI_REGION_POSTFIX.Length, OCI_REGION_POSTFIX.Length);
                if (string.IsNullOrWhiteSpace(region))
                    throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, regionHost));

                return region;
            }

            // Example: "a.b.oci.customer-oci.com" is cut to "a.b", and the text after the last '.'
            // gives "b". A host with no dot before the postfix keeps its whole remainder.
            if (regionHost.EndsWith(OCI_REGION_DEDICATED_POSTFIX))
            {
                // strip the trailing oci dedicated region postfix
                string region = regionHost.Remove(regionHost.Length - OCI_REGION_DEDICATED_POSTFIX.Length, OCI_REGION_DEDICATED_POSTFIX.Length);
                if (string.IsNullOrWhiteSpace(region))
                    throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, regionHost));

                // extract the even subdomain
                // '<even subdomain>.<odd subdomain>.oci.customer-oci.com'
                region = region.Substring(region.LastIndexOf('.') + 1);
                if (string.IsNullOrWhiteSpace(region))
                    throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, regionHost));

                return region;
            }

            // Any host that matches neither form is rejected, so without an OCI_REGION option the
            // host decides whether Parse succeeds.
            throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, regionHost));
        }


        // parse the config-oci url
        internal static OciConfigUrl Parse(string userProvidedUrlStr, UrlProviderRequestType requestType, bool bRemoteConfigurationFiltering)
        {
            string urlOptionsStr;
            string urlQueryStr;
            string userProvidedUrlSource;
            OracleOpaqueString opaqueUrlOptions;
            // The error message below names config-ociobject as the expected form.
            ProviderUrl.ExtractUrlInfo(UrlProviderType.OCI, userProvidedUrlStr, out urlOptionsStr, out urlQueryStr, out userProvidedUrlSource, out opaqueUrlOptions);            

            // at least the provider specific portion of the url has to be present.
            if (string.IsNullOrWhiteSpace(urlOptionsStr))
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, "config-ociobject://...."));

            // Unlike the Azure parser, the options text goes to TryCreateUri as it is, so its host
            // is also what GetRegion reads.
            string dummyUrlStr = urlOptionsStr;

            // create the uri
            System.Uri uri;
            if (!ProviderUrl.TryCreateUri(dummyUrlStr, out uri))
            {
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, dummyUrlStr));
            }

            string regionName = null;
            string namespaceName = null;
            string bucketName = null;
            string configName = null;            

            // check for missing path segments.
            string[] segments = uri.Segments;
            // At least three segments are required. "/n/" alone gives only "/" and "n/" and is
            // rejected here, before the path loop.
            if (segments.Length <= 2)
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, dummyUrlStr));

            // 'ActiveBucketResourceId': /n/<namespace>/b/<bucket_name>/o/<config_name>            
            if (segments != null && segments.Length > 0)
            {
                // Example: "/n/ns/b/bk/o/cfg" gives "/", "n/", "ns/", "b/", "bk/", "o/", "cfg".
                // Each separator consumes the segment after it, so the markers may come in any
                // order and a repeated marker overwrites the earlier value. Namespace, bucket and
                // object name must all be set once the loop ends.
                int segmentsCount = segments.Length;
                for (int index = 0; index < segmentsCount; index++)
                {
                    string sep = segments[index];
                    switch (sep)
                    {
                        // A bare "/" is accepted only as the leading root segment. Any later one,
                        // as from "//" in the path, is rejected.
                        case "/":
                            {
                                // 'ActiveBucketResourceId' should not be encoded; value with path separators are not permitted.
                                if (index == 0 || index == segmentsCount)
                                    continue;
                                else
                                    throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, dummyUrlStr)); // path separator in value
                            }
                        case OciConfigUrl.OCI_SEPARATOR_NAMESPACE:
                        case OciConfigUrl.OCI_SEPARATOR_BUCKETNAME:
                            {
                                string v = null;
                                // The pre-increment makes the outer loop skip the value segment. A
                                // separator at the end of the path leaves v null and throws below.
                                if (++index < segmentsCount)
                                {
                                    v = segments[index];
                                    // Only namespace and bucket values drop their trailing '/';
                                    // the object name below is only whitespace-trimmed.
                                    if (v.EndsWith("/"))
                                        v = v.TrimEnd('/');
                                }
                                if (string.IsNullOrWhiteSpace(v))
                                {
                                    if (sep == OciConfigUrl.OCI_SEPARATOR_NAMESPACE)
                                        throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, dummyUrlStr));
                                    else if (sep == OciConfigUrl.OCI_SEPARATOR_BUCKETNAME)
                                        throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, dummyUrlStr));
                                }
                                else
                                {
                                    if (sep == OciConfigUrl.OCI_SEPARATOR_NAMESPACE)
                                        namespaceName = v.Trim();
                                    else if (sep == OciConfigUrl.OCI_SEPARATOR_BUCKETNAME)
                                        bucketName = v.Trim();
                                }

                                break;
                            }
                        case OciConfigUrl.OCI_SEPARATOR_OBJECTNAME:
                            {
                                string v = null;
                                if (++index < segmentsCount)
                                    v = segments[index];
                                if (string.IsNullOrWhiteSpace(v))
                                    throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, dummyUrlStr));
                                configName = v.Trim();

                                break;
                            }
                        // Any segment that is not a known separator, "/" at the start, or the
                        // value consumed by a separator rejects the whole URL.
                        default:
                            throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, dummyUrlStr));
                    }
                }
            }

            // active bucket
            if (string.IsNullOrWhiteSpace(namespaceName) || string.IsNullOrWhiteSpace(bucketName) ||
                string.IsNullOrWhiteSpace(configName))
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, dummyUrlStr));


            // key and auth value params.            
            Dictionary<string, string> options;
            Dictionary<string, object> ociOptions;

            // The options dictionary is read for key-list names, and ociOptions becomes the auth
            // options kept by the base class and consulted for OCI_REGION.
            ProviderUrl.ParseUrlOptions(urlOptionsStr, urlQueryStr,
                                        UrlKeyParamList, UrlAuthParamList, UrlSecureAuthParamList, UrlAcceptableParamList,
                                        out options, out ociOptions);

            // unique key.
            string connKey = null;
            if (options.ContainsKey(COMMON_KEY_PARAM))
                connKey = options[COMMON_KEY_PARAM];

            // retrieve the region name from the provider options; 
            // if not specified, retrieve from the 'Host'. follow the convention as described at:
            /*
               https://docs.oracle.com/en-us/iaas/Content/DevelopersGuide/endpoint_discovery.htm

                https://objectstorage.us-ashburn-1.oraclecloud.com
            */
            if (ociOptions.ContainsKey(OCI_REGION_PARAM))
            {
                // An explicit region option wins, and the host is then not checked against the
                // Object Storage forms at all.
                regionName = (string)ociOptions[OCI_REGION_PARAM];
            }
            else
            {
                regionName = GetRegion(uri.Host);
            }           


            bool bEnlistForChangeNotifications = false;
            Dictionary<string, string> changeNotfifMeta = new Dictionary<string, string>();
            // webhook listener params
            if (options.ContainsKey(WEBHOOK_EVENT_LISTENER_PATH) && options.ContainsKey(WEBHOOK_EVENT_LISTENER_PORT))
            {
                // 'unescaped' string
                changeNotfifMeta[WEBHOOK_EVENT_LISTENER_PATH] = options[WEBHOOK_EVENT_LISTENER_PATH].Trim();
                // The port is kept as text here and is converted only when ListenerPrefix is first
                // read.
                changeNotfifMeta[WEBHOOK_EVENT_LISTENER_PORT] = options[WEBHOOK_EVENT_LISTENER_PORT];
                // Enlisting needs both path and port; either one alone is ignored and no listener
                // metadata is stored.
                bEnlistForChangeNotifications = true;
            }

            // else: listener path/ listener port not specified.
            return new OciConfigUrl(userProvidedUrlStr, userProvidedUrlSource, opaqueUrlOptions, regionName, namespaceName, bucketName,
                                    configName, connKey, ociOptions, requestType, bRemoteConfigurationFiltering, bEnlistForChangeNotifications, changeNotfifMeta);
        }

        /// <summary>
        /// The two listener fields start empty and are filled lazily by the properties below, which
        /// rebuild them while they remain empty.
        /// </summary>
        private string m_regionName = string.Empty;
        private string m_namespaceName = string.Empty;
        private string m_bucketName = string.Empty;
        private string m_listenerResourceId = string.Empty;
        private string m_listenerPrefix = string.Empty;

        internal OciConfigUrl(string userProvidedConnStr, string userProvidedUrlSource, OracleOpaqueString opaqueUrlOptions, string regionName, string namespaceName, string bucketName, 
                                string configName, string connKey, Dictionary<string, object> options, 
                                UrlProviderRequestType requestType, bool bFiltering, bool bEnlistForChangeNotification, Dictionary<string, string> changeNotificationMeta)
          : base(userProvidedConnStr, userProvidedUrlSource, opaqueUrlOptions, configName, connKey, options, requestType, bFiltering, bEnlistForChangeNotification, changeNotificationMeta)
        {
            // The region, namespace and bucket are stored here, while the configuration name and
            // key go to ConfigUrl.
            m_providerType = UrlProviderType.OCI;
            m_regionName = regionName;
            m_namespaceName = namespaceName;
            m_bucketName = bucketName;            
        }

        internal string RegionName
        {
            get { return m_regionName; }
        }        
        internal string NamespaceName
        {
            get { return m_namespaceName; }
        }
        internal string BucketName
        {
            get { return m_bucketName; }
        }

        // full resource id of active bucket object
        internal string ListenerResourceId
        {
            get
            {
                // Example: namespace "ns", bucket "bk" and configuration "cfg" give
                // "/n/ns/b/bk/o/cfg", the same layout that Parse accepts.
                if (string.IsNullOrEmpty(m_listenerResourceId))
                {
                    // 'ActiveBucketResourceId': /n/<namespace>/b/<bucket_name>/o/<config_name>
                    m_listenerResourceId = "/n/" + m_namespaceName
                            + "/b/" + m_bucketName + "/o/"
                            + m_configName;
                }

                return m_listenerResourceId;
            }
        }

        // webhook listener
        internal string ListenerPrefix
        {
            get
            {
                // When TryCreateUri fails the prefix stays empty, so each later read tries again
                // and returns an empty string.
                if (string.IsNullOrEmpty(m_listenerPrefix))
                {                    
                    System.Uri listenerUri;
                    // The metadata indexers throw if the listener keys are absent, so this
                    // property is usable only on URLs enlisted for notifications. int.Parse throws
                    // FormatException on a non-numeric port.
                    if (ProviderUrl.TryCreateUri(m_changeNotificationMeta[WEBHOOK_EVENT_LISTENER_PATH], out listenerUri,
                                                    System.Uri.UriSchemeHttp, int.Parse(m_changeNotificationMeta[WEBHOOK_EVENT_LISTENER_PORT])))
                        m_listenerPrefix = listenerUri.ToString();
                }                

                return m_listenerPrefix;
            }            
        }

        /// <summary>
        /// The region, namespace and bucket are not written back; the output starts from the
        /// user-provided source, to which the key, secure auth and listener strings are appended.
        /// </summary>
        protected override string GetSecureUrlStr()
        {
            // no secrets in the region.
            string connStr = m_userProvidedUrlSource;
            bool bKeyAppended = false;

            if (!string.IsNullOrEmpty(m_connKey))
            {
                connStr = String.Format("{0}{1}{2}={3}", connStr, '?', ConfigUrl.COMMON_KEY_PARAM, m_connKey);
                bKeyAppended = true;
            }

            // bKeyAppended tells GetSecureAuthStr whether connStr already has a query part.
            string secureOciAuthStr = GetSecureAuthStr(UrlSecureAuthParamList, bKeyAppended);
            string ociAuditNotifStr = GetChangeNotifStr(EventListenerParamList);

            if (!string.IsNullOrWhiteSpace(secureOciAuthStr))
                connStr += secureOciAuthStr;

            if (!string.IsNullOrWhiteSpace(ociAuditNotifStr))
                connStr += ociAuditNotifStr;

            return connStr;
        }   

        protected override bool CompareUrl(ProviderUrl otherConfigUrl)
        {
            // The cast requires the other URL to be an OciConfigUrl. All four location fields must
            // match, compared case-sensitively, before notifications and auth are checked.
            OciConfigUrl otherOciUrl = (OciConfigUrl)otherConfigUrl;

            if (String.Compare(m_regionName, otherOciUrl.m_regionName) != 0)
                return false;

            if (String.Compare(m_namespaceName, otherOciUrl.m_namespaceName) != 0)
                return false;

            if (String.Compare(m_bucketName, otherOciUrl.m_bucketName) != 0)
                return false;

            if (String.Compare(m_configName, otherOciUrl.m_configName) != 0)
                return false;

            if (!CompareChangeNotifMeta(otherOciUrl)) return false;

            // otherConfigUrl and otherOciUrl are the same object, so this reads the same auth
            // parameters the cast variable would.
            return CompareAuthParameters(UrlAuthParamList, UrlSecureAuthParamList, otherConfigUrl.AuthParameters);
        }
    }
}
