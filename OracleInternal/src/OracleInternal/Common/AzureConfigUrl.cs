/*
 * Turns a config-azure connection URL into an object that holds the configuration name, an
 * optional key prefix and label, Azure authentication options and optional Service Bus
 * change-notification settings. The static constructor builds the parameter-name lists once. Parse
 * splits the URL with ProviderUrl helpers, checks that there is exactly one path segment, sorts
 * the query options against those lists and hands the results to the constructor, which passes
 * most of them to ConfigUrl. GetSecureUrlStr rebuilds a URL string from the stored parts using the
 * secure-parameter list. CompareUrl decides whether two parsed URLs name the same configuration
 * with the same label, notification settings and auth settings.
 */
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Common
{
    internal class AzureConfigUrl : ConfigUrl
    {
        // label url parameter.
        internal const string AZURE_LABEL_PARAM = "LABEL";
        /// <summary>
        /// Declared beside the label, but the static constructor puts this name in the auth list,
        /// not the key list.
        /// </summary>
        internal const string AZURE_AUTH_MANAGEDIDENTITYCLIENTID_PARAM = "AZURE_MANAGED_IDENTITY_CLIENT_ID";

        // azure authentication/authorization url parameters.
        internal const string AZURE_AUTH_TENANTID_PARAM = "AZURE_TENANT_ID";
        internal const string AZURE_AUTH_CLIENTID_PARAM = "AZURE_CLIENT_ID";
        internal const string AZURE_AUTH_CLIENTSECRET_PARAM = "AZURE_CLIENT_SECRET";
        internal const string AZURE_AUTH_CLIENTCERT_PARAM = "AZURE_CLIENT_CERTIFICATE_PATH";
        internal const string AZURE_AUTH_CLIENTCERT_PASSW_PARAM = "AZURE_CLIENT_CERTIFICATE_PASSWORD";
        internal const string AZURE_AUTH_REDIRECTURL_PARAM = "AZURE_REDIRECT_URL";
        internal const string AZURE_AUTH_MAXRETRIES_PARAM = "AZURE_MAX_RETRIES";
        internal const string AZURE_AUTH_RETRYTIMEOUT_PARAM = "AZURE_RETRY_TIMEOUT";
        // specify the Azure cloud via an authority
        internal const string AZURE_AUTH_AUTHORITYHOST_PARAM = "AZURE_AUTHORITY_HOST";

        // azure service bus url parameters.
        internal const string AZURE_SERVICE_BUS_HOST = "SERVICE_BUS_HOST";
        internal const string AZURE_SERVICE_BUS_TOPIC_NAME = "SERVICE_BUS_TOPIC";
        internal const string AZURE_SERVICE_BUS_SUBSCRIPTION_NAME = "SERVICE_BUS_SUBSCRIPTION";
        internal const string AZURE_SERVICE_BUS_QUEUE_NAME = "SERVICE_BUS_QUEUE";

        /// <summary>
        /// These static arrays are filled once, in the static constructor, before any Parse call,
        /// and are shared by every instance.
        /// </summary>
        internal static string[] UrlAuthParamList;
        internal static string[] UrlSecureAuthParamList;
        internal static string[] UrlKeyParamList;
        internal static string[] UrlAcceptableParamList;
        internal static string[] SecretAuthParamList;
        internal static string[] ServiceBusParamList;

        /// <summary>
        /// The order of work matters: the key and auth lists must exist before the acceptable and
        /// secret lists are built from them.
        /// </summary>
        static AzureConfigUrl()
        {
            // url key, auth and acceptable params list.
            UrlKeyParamList = new string[] { COMMON_KEY_PARAM, 
                                             AZURE_LABEL_PARAM, 
                                             AZURE_SERVICE_BUS_HOST, AZURE_SERVICE_BUS_TOPIC_NAME, AZURE_SERVICE_BUS_SUBSCRIPTION_NAME, AZURE_SERVICE_BUS_QUEUE_NAME
                                           };
            UrlAuthParamList = new string[] { COMMON_AUTH_PARAM, 
                                              AZURE_AUTH_MANAGEDIDENTITYCLIENTID_PARAM,
                                              AZURE_AUTH_TENANTID_PARAM, AZURE_AUTH_CLIENTID_PARAM, AZURE_AUTH_CLIENTSECRET_PARAM, AZURE_AUTH_CLIENTCERT_PARAM,
                                              AZURE_AUTH_CLIENTCERT_PASSW_PARAM, AZURE_AUTH_REDIRECTURL_PARAM, AZURE_AUTH_MAXRETRIES_PARAM, AZURE_AUTH_RETRYTIMEOUT_PARAM, AZURE_AUTH_AUTHORITYHOST_PARAM
                                            };
            UrlSecureAuthParamList = new string[] { AZURE_AUTH_CLIENTSECRET_PARAM, AZURE_AUTH_CLIENTCERT_PARAM, AZURE_AUTH_CLIENTCERT_PASSW_PARAM };
            ServiceBusParamList = new string[] { AZURE_SERVICE_BUS_HOST, AZURE_SERVICE_BUS_TOPIC_NAME, AZURE_SERVICE_BUS_SUBSCRIPTION_NAME };

            // The acceptable list is the key list followed by the auth list, 6 + 11 = 17 names for
            // Azure, so ParseUrlOptions accepts nothing outside these two lists.
            UrlAcceptableParamList = new string[UrlKeyParamList.Length + UrlAuthParamList.Length];

            UrlKeyParamList.CopyTo(UrlAcceptableParamList, 0);
            UrlAuthParamList.CopyTo(UrlAcceptableParamList, UrlKeyParamList.Length);


            // 'METHOD' replaces the common auth param in the secret list.
            List<string> secretParamList = new List<string>();
            // "METHOD" takes the first slot, and every auth name except COMMON_AUTH_PARAM follows
            // it, giving 1 + 10 = 11 entries.
            secretParamList.Add("METHOD");
            foreach (string s in UrlAuthParamList)
            {
                if (String.Compare(s, ConfigUrl.COMMON_AUTH_PARAM) != 0)
                    secretParamList.Add(s);
            }
            SecretAuthParamList = secretParamList.ToArray();
        }

        // parse the config-azure url string
        internal static AzureConfigUrl Parse(string userProvidedUrlConnStr, UrlProviderRequestType requestType, bool bRemoteConfigurationFiltering)
        {
            string urlOptionsStr;
            string urlQueryStr;
            string userProvidedUrlStr;
            OracleOpaqueString opaqueUrlOptions;
            ProviderUrl.ExtractUrlInfo(UrlProviderType.Azure, userProvidedUrlConnStr, out urlOptionsStr, out urlQueryStr, out userProvidedUrlStr, out opaqueUrlOptions);

            // at least the provider specific portion of the url has to be present.
            if (string.IsNullOrWhiteSpace(urlOptionsStr))
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, "config-azure://...."));

            // The fixed http scheme and host make System.Uri read the provider text only as a
            // path, so options "cfg" give the segments "/" and "cfg".
            string fingUrl = "http://config-azure/" + urlOptionsStr;

            // create the uri
            System.Uri uri;
            try
            {
                uri = new System.Uri(fingUrl);
            }
            catch (Exception e)
            {
                // A UriFormatException from System.Uri is rethrown as an ArgumentException that
                // keeps the original as its inner exception.
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, urlOptionsStr), e);
            }

            // check for any extra path segements.
            if (uri.Segments.Length > 2)
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, urlOptionsStr));
            
            // extract the configuration name.
            string configName = null;
            if (uri.Segments.Length == 2)
                configName = uri.Segments[1];
            if (string.IsNullOrWhiteSpace(configName))
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.ODP_INVALID_VALUE, urlOptionsStr));

            // label, key name..
            string prefixName = null;
            string labelName = null;                     
            Dictionary<string, string> options;
            Dictionary<string, object> azOptions;
            // The options dictionary is read below for key-list names only, and azOptions goes
            // unchanged to the constructor as the auth options.
            ProviderUrl.ParseUrlOptions(urlOptionsStr, urlQueryStr, 
                                        UrlKeyParamList, UrlAuthParamList, UrlSecureAuthParamList, UrlAcceptableParamList,
                                        out options, out azOptions);

            bool bEnlistForChangeNotifications = false;
            Dictionary<string, string> changeNotfifMeta = new Dictionary<string, string>();
            // service bus params
            if (options.ContainsKey(AZURE_SERVICE_BUS_HOST))
            {
                // A Service Bus host alone is enough to enlist for notifications, even when no
                // topic, subscription or queue follows.
                bEnlistForChangeNotifications = true;
                changeNotfifMeta[AZURE_SERVICE_BUS_HOST] = options[AZURE_SERVICE_BUS_HOST];
                // Topic and subscription must both be present to be used, and together they take
                // precedence over a queue. With only one of them and no queue, only the host is
                // recorded.
                if (options.ContainsKey(AZURE_SERVICE_BUS_TOPIC_NAME) &&
                    options.ContainsKey(AZURE_SERVICE_BUS_SUBSCRIPTION_NAME))
                {
                    changeNotfifMeta[AZURE_SERVICE_BUS_TOPIC_NAME] = options[AZURE_SERVICE_BUS_TOPIC_NAME];
                    changeNotfifMeta[AZURE_SERVICE_BUS_SUBSCRIPTION_NAME] = options[AZURE_SERVICE_BUS_SUBSCRIPTION_NAME];
                }
                else if (options.ContainsKey(AZURE_SERVICE_BUS_QUEUE_NAME))
                    changeNotfifMeta[AZURE_SERVICE_BUS_QUEUE_NAME] = options[AZURE_SERVICE_BUS_QUEUE_NAME];
            }

            if (options.ContainsKey(COMMON_KEY_PARAM))
                prefixName = options[COMMON_KEY_PARAM];
            if (options.ContainsKey(AZURE_LABEL_PARAM))
                labelName = options[AZURE_LABEL_PARAM];


            // Both the full user string and the extracted source are passed on, because
            // GetSecureUrlStr later rebuilds its output from the source.
            return new AzureConfigUrl(userProvidedUrlConnStr, userProvidedUrlStr, opaqueUrlOptions, configName, prefixName, labelName, azOptions,requestType, bRemoteConfigurationFiltering,
                                      bEnlistForChangeNotifications, changeNotfifMeta);            
        }

        /// <summary>
        /// This field is overwritten in the constructor, so it becomes null when Parse finds no
        /// label option.
        /// </summary>
        protected string m_label = string.Empty;

        internal AzureConfigUrl(string userProvidedConnStr, string userProvidedUrlSource, OracleOpaqueString opaqueUrlOptions,
                                string configName, string prefixName, string labelName, Dictionary<string, object> azOptions, 
                                UrlProviderRequestType requestType, bool bFiltering, bool bEnlistForChangeNotifications, Dictionary<string, string> changeNotificationMeta)
      : base(userProvidedConnStr, userProvidedUrlSource, opaqueUrlOptions, configName, prefixName, azOptions, requestType, bFiltering, bEnlistForChangeNotifications, changeNotificationMeta)
        {
            m_providerType = UrlProviderType.Azure;
            m_label = labelName;
        }

        /// <summary>
        /// Returns the base class's connection key, which Parse fills from the COMMON_KEY_PARAM
        /// option.
        /// </summary>
        internal string Prefix
        {
            get { return m_connKey; }
        }
        internal string Label
        {
            get { return m_label; }
        }

        /// <summary>
        /// Example: with source S, key k and label l, the key and label steps give
        /// S?&lt;COMMON_KEY_PARAM&gt;=k&amp;LABEL=l, and the secure auth and Service Bus strings
        /// are then appended.
        /// </summary>
        protected override string GetSecureUrlStr()
        {
            string connStr = m_userProvidedUrlSource;
            bool bKeyAppended = false;

            if (!string.IsNullOrEmpty(m_connKey))
            {
                connStr = String.Format("{0}{1}{2}={3}", connStr, '?', COMMON_KEY_PARAM, m_connKey);
                bKeyAppended = true;
            }

            if (!string.IsNullOrEmpty(m_label))
            {
                // The label opens the query with '?' only when no key was written; otherwise it is
                // joined with '&'.
                if (bKeyAppended == false)
                {
                    connStr = String.Format("{0}{1}{2}={3}", connStr, '?', AZURE_LABEL_PARAM, m_label);
                    bKeyAppended = true;
                }
                else
                {
                    connStr += "&" + AZURE_LABEL_PARAM + "=" + m_label;
                }
            }

            // bKeyAppended tells GetSecureAuthStr whether a query part has already been started in
            // connStr.
            string secureAzAuthStr = GetSecureAuthStr(UrlSecureAuthParamList, bKeyAppended);            
            string azureNotifStr = GetChangeNotifStr(ServiceBusParamList);

            if (!string.IsNullOrWhiteSpace(secureAzAuthStr))
                connStr += secureAzAuthStr;

            // The notification string is appended without an emptiness check, unlike the auth
            // string above.
            connStr += azureNotifStr;
            
            return connStr;
        }

        /// <summary>
        /// The cast requires the other URL to be an AzureConfigUrl. The prefix is not part of this
        /// comparison.
        /// </summary>
        protected override bool CompareUrl(ProviderUrl otherConfigUrl)
        {
            AzureConfigUrl otherAzUrl = (AzureConfigUrl)otherConfigUrl;

            // string.Compare is case-sensitive, and two null names compare as equal.
            if (string.Compare(m_configName, otherAzUrl.m_configName) != 0)
                return false;

            if (string.Compare(m_label, otherAzUrl.m_label) != 0)
                return false;

            if (!CompareChangeNotifMeta(otherAzUrl)) return false;
            
            // Only the auth parameters named in the lists are compared, with the secure subset
            // passed separately.
            return CompareAuthParameters(UrlAuthParamList, UrlSecureAuthParamList, otherAzUrl.AuthParameters);
        }
 }
}
