/*
 * Parses an OCI vault secret URL into an OciSecretUrl that records the secret OCID, region,
 * optional version number and stage. Parse splits the URL and sorts its options against this
 * class's lists. It takes the region from the OCI_REGION auth parameter when one is given, and
 * otherwise derives it from the source with OciSecretInfo.GetRegion. The whole source part is used
 * as the secret OCID. GetSecureUrlStr rebuilds a printable URL from the user source, key and
 * secure auth parameters. CompareUrl treats two instances as equal only when OCID, version,
 * region, stage and auth parameters all match.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using LANLADOR.Configuration;

namespace OracleInternal.Common
{
    internal class OciSecretUrl : SecretUrl
    {


        /// <summary>
        /// The static constructor assigns these from OciConfigUrl's arrays rather than copying
        /// them, so the two classes share the same auth and acceptable list objects.
        /// </summary>
        internal static string[] UrlAuthParamList;
        internal static string[] UrlSecureAuthParamList;

        internal static string[] UrlKeyParamList;
        internal static string[] UrlAcceptableParamList;

        internal string m_regionName;
        internal string m_secretOcid;
        internal string m_versionNumberStr;
        internal string m_stageStr;

        static OciSecretUrl()
        {

            // Besides the common key, VERSIONNUMBER and STAGE are key options, and Parse reads
            // them back by these exact names.
            UrlKeyParamList = new string[] { ProviderUrl.COMMON_KEY_PARAM, "VERSIONNUMBER", "STAGE"};
            UrlAuthParamList = ( OciConfigUrl.UrlAuthParamList );
            UrlSecureAuthParamList = ( OciConfigUrl.UrlSecureAuthParamList );
            UrlAcceptableParamList = ( OciConfigUrl.UrlAcceptableParamList );
        }

        // Create and Parse the Connection String
        internal static ProviderUrl Parse(string secretUrl, UrlProviderRequestType requestType, bool bRemoteConfigurationFiltering)
        {
            // Pull out each part of the URI
            string urlSource;
            string urlParams;
            string userUrlSource;
            OracleOpaqueString urlSecureOptions;

            ProviderUrl.ExtractUrlInfo(UrlProviderType.Secret_OCI, secretUrl,
                                          out urlSource, out urlParams, out userUrlSource, out urlSecureOptions);

            // A blank source cannot hold an OCID, so the URL is rejected before option parsing.
            // The error text shows the expected scheme.
            if (String.IsNullOrWhiteSpace(urlSource))
            {
                throw new ArgumentException(
                  OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, "config-ocivault://...."));
            }

            // Get the parameters key-value pairs
            Dictionary<string, string> keyVals;
            Dictionary<string, object> authParameterVals;

            ProviderUrl.ParseUrlOptions(urlSource, urlParams,
                        UrlKeyParamList, UrlAuthParamList, UrlSecureAuthParamList, UrlAcceptableParamList,
                                  out keyVals, out authParameterVals);

            // VersionNumber
            string vnsStr = null;
            // Version and stage stay raw strings, null when absent; no number parsing happens
            // here.
            if (keyVals.ContainsKey("VERSIONNUMBER"))
            {
                vnsStr = keyVals["VERSIONNUMBER"];
            }

            // Stage
            string stgStr = null;
            if (keyVals.ContainsKey("STAGE"))
            {
                stgStr = keyVals["STAGE"];
            }

            // Determine the key that was supplied
            string connKey = null;
            if (keyVals.ContainsKey(ProviderUrl.COMMON_KEY_PARAM))
            {
                connKey = keyVals[ProviderUrl.COMMON_KEY_PARAM];
            }

            // Determine the OCI region name
            string regionName_;
            // An explicit OCI_REGION takes precedence over the region derived from the source. The
            // cast throws InvalidCastException if that auth value is not stored as a string.
            if (authParameterVals.ContainsKey("OCI_REGION"))
            {
                regionName_ = (string)authParameterVals["OCI_REGION"];
            }
            else
            {
                regionName_ = OciSecretInfo.GetRegion(urlSource);
            }

            // urlSource fills the secretOcid parameter, so the secret is identified by the source
            // text as written.
            return new OciSecretUrl(secretUrl, userUrlSource, urlSecureOptions, regionName_,
                                    urlSource, vnsStr, stgStr, connKey, authParameterVals, requestType, bRemoteConfigurationFiltering);
        }

        internal OciSecretUrl(string userProvidedConnStr, string userProvidedUrlSource, OracleOpaqueString opaqueUrlOptions,
                              string regionName, string secretOcid, string versionNumberStr, string stageStr, string connKey,
                              Dictionary<string, object> authParameterValues, UrlProviderRequestType requestType, bool bFiltering)
            : base(userProvidedConnStr, userProvidedUrlSource, opaqueUrlOptions,
                   connKey, authParameterValues, requestType, bFiltering)
        {
            // Secret_OCI is the value ODPUrlProviderFactory.CreateProvider routes to
            // CreateOciVaultProvider.
            m_providerType = UrlProviderType.Secret_OCI;
            m_secretOcid = secretOcid;
            m_regionName = regionName;
            m_versionNumberStr = versionNumberStr;
            m_stageStr = stageStr;
        }

        /// <summary>
        /// Callers asking for the secret name receive the OCID itself.
        /// </summary>
        internal override string SecretName { get { return m_secretOcid; } }
        internal string RegionName { get { return m_regionName; } }

        /// <summary>
        /// Built the same way as in AzureSecretUrl, but with the OCI secure auth list. For example,
        /// source S with key prod starts as S?&lt;COMMON_KEY_PARAM&gt;=prod.
        /// </summary>
        protected override string GetSecureUrlStr()
        {
            string s = m_userProvidedUrlSource;
            Boolean configFileKeyPresent = false;

            if (String.IsNullOrEmpty(m_connKey) == false)
            {
                s = string.Format("{0}{1}{2}={3}", s, '?', COMMON_KEY_PARAM, m_connKey);
                configFileKeyPresent = true;
            }

            string authParams = GetSecureAuthStr(UrlSecureAuthParamList, configFileKeyPresent);

            if (!string.IsNullOrWhiteSpace(authParams))
            {
                s += authParams;
            }

            return s;
        }

        protected override bool CompareUrl(ProviderUrl otherConnStrUrl)
        {
            // The cast throws InvalidCastException when the other URL is not an OciSecretUrl.
            OciSecretUrl otherConfigVaultUrl = (OciSecretUrl)otherConnStrUrl;

            if (String.Compare(m_secretOcid, otherConfigVaultUrl.m_secretOcid) != 0)
            {
                return false;
            }

            // Two nulls compare equal, so two URLs without VERSIONNUMBER match, while a null and
            // any given value never do; the stage check below works the same way.
            if (String.Compare(m_versionNumberStr, otherConfigVaultUrl.m_versionNumberStr) != 0)
            {
                return false;
            }

            if (String.Compare(m_regionName, otherConfigVaultUrl.m_regionName) != 0)
            {
                return false;
            }

            if (String.Compare(m_stageStr, otherConfigVaultUrl.m_stageStr) != 0)
            {
                return false;
            }

            // With the fields equal, the result rests on the auth parameters named in this class's
            // two auth lists.
            return CompareAuthParameters(UrlAuthParamList, UrlSecureAuthParamList, otherConnStrUrl.AuthParameters);
        }
    }
}
