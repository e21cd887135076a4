/*
 * Parses an Azure vault secret URL into an AzureSecretUrl that records the vault name, secret name
 * and secret version. SecretUrl is the shared abstract base for vault secret URLs and adds only a
 * SecretName that each subclass supplies on top of ProviderUrl. Parse lets
 * ProviderUrl.ExtractUrlInfo split the input, then has AzureSecretInfo.ExtractAzureSecretInfo pull
 * the three names out of the source part, then has ProviderUrl.ParseUrlOptions sort the query
 * options, and hands everything to the constructor. GetSecureUrlStr rebuilds a printable URL from
 * the user-facing source, the key and the secure auth parameters. CompareUrl decides equality on
 * vault, secret, version and auth parameters.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;

namespace OracleInternal.Common
{
    /// <summary>
    /// Base Implementation to Secret Vault Url Sources
    /// </summary>
    internal abstract class SecretUrl : ProviderUrl
    {
        /// <summary>
        /// Names the secret a subclass points at: AzureSecretUrl returns its secret name and
        /// OciSecretUrl returns its secret OCID.
        /// </summary>
        internal abstract string SecretName { get; }

        /// <summary>
        /// Forwards every argument to ProviderUrl unchanged; each subclass constructor sets its
        /// provider type afterwards.
        /// </summary>
        internal SecretUrl(string userProvidedConnStr, string userProvidedUrlSource, OracleOpaqueString opaqueUrlOptions,
                         string connKey,
                         Dictionary<string, object> authParameters, UrlProviderRequestType requestType, bool bFiltering)
          : base(userProvidedConnStr, userProvidedUrlSource, opaqueUrlOptions, connKey,
                     authParameters, requestType, bFiltering)
        { }
    }

    internal class AzureSecretUrl : SecretUrl
    {
        /// <summary>
        /// Filled once by the static constructor. The auth lists are assigned from AzureConfigUrl's
        /// arrays rather than copied, so both classes hold the same array objects.
        /// </summary>
        internal static string[] UrlAuthParamList;
        internal static string[] UrlSecureAuthParamList;

        internal static string[] UrlKeyParamList;
        internal static string[] UrlAcceptableParamList;

        internal string m_keyVaultName;
        internal string m_secretName;
        internal string m_secretVersion;

        static AzureSecretUrl()
        {

            // The common key parameter is the only key option this class lists.
            UrlKeyParamList = (new string[] { ProviderUrl.COMMON_KEY_PARAM });
            UrlAuthParamList = ( AzureConfigUrl.UrlAuthParamList );
            UrlSecureAuthParamList = ( AzureConfigUrl.UrlSecureAuthParamList );
            UrlAcceptableParamList = ( AzureConfigUrl.UrlAcceptableParamList );

        }

        // Munge out the pieces of the request find the VaultName and Secret Name
        internal static ProviderUrl Parse(string secretUrl, UrlProviderRequestType requestType, bool bRemoteConfigurationFiltering)
        {
            // Pull out each part of the URI
            string urlSource;
            string urlParams;
            string userUrlSource;
            OracleOpaqueString urlSecureOptions;

            ProviderUrl.ExtractUrlInfo(UrlProviderType.Secret_Azure, secretUrl,
                                          out urlSource, out urlParams, out userUrlSource, out urlSecureOptions);

            // A missing or blank source cannot name a vault, so the URL is rejected before any
            // option parsing. The error text shows the expected scheme.
            if (String.IsNullOrWhiteSpace(urlSource))
            {
                throw new ArgumentException(
                  OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, "config-azurevault://...."));
            }

            // Extract the vaultName and requestPath (Path)
            string serverUrl = urlSource;

            string keyVaultName;
            string secretName;
            string secretVersion;
            // The three outputs go straight into the new object and are the first fields
            // CompareUrl checks.
            AzureSecretInfo.ExtractAzureSecretInfo(serverUrl, out keyVaultName, out secretName, out secretVersion);

            // Get the parameters key-value pairs
            Dictionary<string, string> keyVals;
            Dictionary<string, object> authParameterVals;

            // keyVals receives the key options and authParameterVals the credential options, each
            // sorted by the four name lists passed in.
            ProviderUrl.ParseUrlOptions(urlSource, urlParams,
                        AzureConfigUrl.UrlKeyParamList, AzureConfigUrl.UrlAuthParamList, AzureConfigUrl.UrlSecureAuthParamList, AzureConfigUrl.UrlAcceptableParamList,
                                  out keyVals, out authParameterVals);

            // Determine the key that was supplied
            string connKey = null;
            // connKey stays null when no key option was given, and GetSecureUrlStr then appends no
            // key part.
            if (keyVals.ContainsKey(ProviderUrl.COMMON_KEY_PARAM))
            {
                connKey = keyVals[ProviderUrl.COMMON_KEY_PARAM];
            }

            // The full input is kept as the user-provided connection string, while userUrlSource
            // is what GetSecureUrlStr later builds on.
            return new AzureSecretUrl(secretUrl, userUrlSource, urlSecureOptions, keyVaultName, secretName,
                                      secretVersion, connKey, authParameterVals, requestType, bRemoteConfigurationFiltering);
        }

        internal AzureSecretUrl(string userProvidedConnStr, string userProvidedUrlSource, OracleOpaqueString opaqueUrlOptions,
                                       string keyVaultName, string secretName, string secretVersion, string connKey,
                                       Dictionary<string, object> authParameterValues, UrlProviderRequestType requestType, bool bFiltering)
            : base(userProvidedConnStr, userProvidedUrlSource, opaqueUrlOptions,
                   connKey, authParameterValues, requestType, bFiltering)
        {
            // Secret_Azure is the value ODPUrlProviderFactory.CreateProvider routes to
            // CreateAzureVaultProvider.
            m_providerType = UrlProviderType.Secret_Azure;

            m_keyVaultName = keyVaultName;
            m_secretName = secretName;
            m_secretVersion = secretVersion;
        }

        internal override string SecretName { get { return m_secretName; } }

        /// <summary>
        /// For example, a source S with key prod gives S?&lt;COMMON_KEY_PARAM&gt;=prod, followed by
        /// whatever GetSecureAuthStr returns. configFileKeyPresent records whether that query part
        /// was started and is handed to GetSecureAuthStr.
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

            // A blank auth string adds nothing, so the result ends with either the key part or the
            // bare source.
            if (!string.IsNullOrWhiteSpace(authParams))
            {
                s += authParams;
            }

            return s;
        }

        /// <summary>
        /// The cast throws InvalidCastException when the other URL is not an AzureSecretUrl, so
        /// only URLs of the same type may be compared here.
        /// </summary>
        protected override bool CompareUrl(ProviderUrl otherConnStrUrl)
        {
            AzureSecretUrl otherConfigVaultUrl = (AzureSecretUrl)otherConnStrUrl;

            // String.Compare is case-sensitive, and two nulls compare equal. So two URLs without a
            // version match each other, but a null never matches a given value.
            if (String.Compare(m_keyVaultName, otherConfigVaultUrl.m_keyVaultName) != 0)
            {
                return false;
            }

            if (String.Compare(m_secretName, otherConfigVaultUrl.m_secretName) != 0)
            {
                return false;
            }

            if (String.Compare(m_secretVersion, otherConfigVaultUrl.m_secretVersion) != 0)
            {
                return false;
            }

            // With the names equal, the result rests on the auth parameters named in this class's
            // two auth lists.
            return CompareAuthParameters(UrlAuthParamList, UrlSecureAuthParamList, otherConnStrUrl.AuthParameters);
        }
    }
}
