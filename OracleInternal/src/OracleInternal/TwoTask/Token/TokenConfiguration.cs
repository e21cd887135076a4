/*
 * Collects the settings for a token authentication request into a dictionary keyed by
 * TokenParameters values, which token providers read back through TryGetTokenParameterValue. The
 * first constructor builds the Azure set from connection options, SqlNetOraConfig values and the
 * user credentials. For a service principal with a credentials location, it also reads the client
 * secret from a wallet. Connection options take precedence over SqlNetOraConfig values throughout.
 * The second constructor builds the OCI set from explicit arguments and adds only the non-empty
 * ones. AddNewClientSecret later swaps one entry in the same dictionary.
 */
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using System;
using Oracle.ManagedDataAccess.Azure;
using LANLADOR.Configuration;
using OracleInternal.Common;

namespace OracleInternal.TwoTask.Token
{
    internal class TokenConfiguration
    {
        /// <summary>
        /// Error numbers raised or matched when the wallet yields no secret.
        /// READ_WALLET_VALUE_FAILED and UNC_PATH_NOTSUPPORTED are compared with caught exceptions
        /// to choose the inner error.
        /// </summary>
        private const int WALLET_NO_VALUE_FOUND = 25727;
        private const int READ_WALLET_VALUE_FAILED = 12578;
        private const int UNC_PATH_NOTSUPPORTED = 50121;
        /// <summary>
        /// The client id is appended to this prefix to form the wallet entry name: client id abc
        /// looks up oracle.security.azure.credential.abc.
        /// </summary>
        private const string AZURE_CREDENTIAL = "oracle.security.azure.credential.";
        private const string AZURE_CREDENTIALS = "AZURE_CREDENTIALS";

        private readonly IDictionary<int, object> m_tokenParameters;

        /// <summary>
        /// Read from the process environment when each instance is created; null when the variable
        /// is not set.
        /// </summary>
        internal readonly string AZURE_ENV_TENANT_ID
                  = Environment.GetEnvironmentVariable("AZURE_TENANT_ID");
        internal readonly string AZURE_ENV_CLIENT_ID
                  = Environment.GetEnvironmentVariable("AZURE_CLIENT_ID");
        internal readonly OracleOpaqueString AZURE_ENV_CLIENT_SECRET
                  = OracleOpaqueString.NewOracleOpaqueString(Environment.GetEnvironmentVariable("AZURE_CLIENT_SECRET"));
        internal readonly string AZURE_ENV_CLIENT_CERTIFICATE_PATH
                  = Environment.GetEnvironmentVariable("AZURE_CLIENT_CERTIFICATE_PATH");
        internal readonly string AZURE_ENV_USERNAME
                  = Environment.GetEnvironmentVariable("AZURE_USERNAME");
        internal readonly OracleOpaqueString AZURE_ENV_PASSW
                  = OracleOpaqueString.NewOracleOpaqueString(Environment.GetEnvironmentVariable("AZURE_PASSWORD"));
        public TokenConfiguration(
          AbstractTokenAuthentication abstractTokenAuthentication,
          OracleTokenAuth tokenAuth,
          OraclePasswordAuth passwAuth,
          string userId,
          OracleOpaqueString securePassw,
          Network.ConnectionOption connOption,
          SqlNetOraConfig snoConfig,
          bool WalletOverride)
        {
            AbstractTokenAuthentication = abstractTokenAuthentication;

            // Flow and password-auth kind are always stored, so every Azure configuration answers
            // for these two keys.
            var tokenParams = new Dictionary<int, object>
            {
                { (int) TokenParameters.AUTH_PARAM_AZURE_FLOW, tokenAuth },
                { (int) TokenParameters.AUTH_PARAM_TYPE, passwAuth }
            };

            if (connOption.RedirectUri != null)
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_REDIRECT_URI, connOption.RedirectUri);
            }

            if (!string.IsNullOrWhiteSpace(userId))
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_USERNAME, userId);
            }

            // The password is stored only when it is non-empty and the password auth kind is
            // AzureToken.
            if (securePassw != null && securePassw.Length > 0 && passwAuth == OraclePasswordAuth.AzureToken)
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_PASSWORD, securePassw);
            }

            string azureCredentials = null;
            // The credentials location is looked up only for the service principal flow, with the
            // connection option taking precedence over SqlNetOraConfig.
            if (tokenAuth == OracleTokenAuth.AzureServicePrincipal)
            {
                if (connOption.AzureCredentials != null)
                {
                    azureCredentials = connOption.AzureCredentials;
                }
                else if (snoConfig.AzureCredentials != null)
                {
                    azureCredentials = snoConfig.AzureCredentials;
                }
            }

            string _clientId = null;
            // With wallet override, a service principal and no credentials location, the user id
            // serves as client id and _clientId stays null; the later step adds the password as
            // client secret for the same case.
            if (WalletOverride && tokenAuth == OracleTokenAuth.AzureServicePrincipal && azureCredentials == null)
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_CLIENT_ID, userId);
            }
            else if (connOption.ClientId != null)
            {
                // Otherwise the client id from the connection option, or else from
                // SqlNetOraConfig, is stored and also kept in _clientId for the wallet lookup
                // below.
                _clientId = connOption.ClientId;
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_CLIENT_ID, connOption.ClientId);
            }
            else if (snoConfig.ClientId != null)
            {
                _clientId = snoConfig.ClientId;
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_CLIENT_ID, snoConfig.ClientId);
            }

            if (tokenAuth == OracleTokenAuth.AzureServicePrincipal && azureCredentials != null)
            {
                // A direct cast: a non-null authentication object of another type throws
                // InvalidCastException, while a null one leaves activeDirTokenAuth null.
                var activeDirTokenAuth = (AzureTokenAuthentication)abstractTokenAuthentication;
                // A client id already set on the authentication object takes precedence over the
                // one from the options.
                _clientId = activeDirTokenAuth?.m_clientId != null ? activeDirTokenAuth?.m_clientId : _clientId;
                OracleOpaqueString authClientSecret = null;
                if (_clientId != null)
                {

                    // The wallet is read only when no authentication object exists or it has no
                    // client secret set.
                    if (activeDirTokenAuth == null || (activeDirTokenAuth != null && !activeDirTokenAuth.m_bClientSecret_Set))
                    {
                        try
                        {
                            // Looks up the entry named by the prefix plus client id in the
                            // credentials location.
                            authClientSecret
                                = OracleOpaqueString.NewOracleOpaqueString(Network.SEPS.GetValue(snoConfig,
                                                                                         AZURE_CREDENTIAL + _clientId,
                                                                                           azureCredentials, null));
                            if (authClientSecret != null && authClientSecret.Length > 0)
                            {
                                tokenParams.Add((int)TokenParameters.AUTH_PARAM_CLIENT_SECRET,
                                                                        authClientSecret);
                            }
                            else
                            {
                                // A null or empty value is raised as WALLET_NO_VALUE_FOUND.
                                // Because it is thrown inside the try, the catch below wraps it in
                                // a second WALLET_NO_VALUE_FOUND that carries it as the inner
                                // exception.
                                throw new OracleException(WALLET_NO_VALUE_FOUND, string.Empty, string.Empty,
                                    OracleStringResourceManager.GetErrorMesg(WALLET_NO_VALUE_FOUND, AZURE_CREDENTIAL + _clientId, azureCredentials), -1);
                            }
                        }
                        catch (Exception e)
                        {
                            Network.NetworkException netEx = e as Network.NetworkException;
                            // A wallet read failure whose inner error is UNC_PATH_NOTSUPPORTED
                            // becomes WALLET_NO_VALUE_FOUND with a UNC_PATH_DISABLED inner
                            // exception naming AZURE_CREDENTIALS. Any other failure keeps the
                            // caught exception as the inner one.
                            if (netEx != null && netEx.Number == READ_WALLET_VALUE_FAILED)
                            {
                                OracleException oracleEx = netEx.InnerException as OracleException;
                                if (oracleEx != null && oracleEx.Number == UNC_PATH_NOTSUPPORTED)
                                {
                                    throw new OracleException(WALLET_NO_VALUE_FOUND, string.Empty, string.Empty, OracleStringResourceManager.GetErrorMesg(WALLET_NO_VALUE_FOUND, AZURE_CREDENTIAL + _clientId, azureCredentials), new OracleException(ResourceStringConstants.UNC_PATH_DISABLED,
                                    string.Empty, string.Empty, OracleStringResourceManager.GetErrorMesgWithErrCode(ResourceStringConstants.UNC_PATH_DISABLED,
                                                            new string[] { AZURE_CREDENTIALS }), -1));
                                }
                                else
                                {
                                    throw new OracleException(WALLET_NO_VALUE_FOUND, string.Empty, string.Empty,
OracleStringResourceManager.GetErrorMesg(WALLET_NO_VALUE_FOUND, AZURE_CREDENTIAL + _clientId, azureCredentials), e);
                                }
                            }
                            else
                            {
                                throw new OracleException(WALLET_NO_VALUE_FOUND, string.Empty, string.Empty,
OracleStringResourceManager.GetErrorMesg(WALLET_NO_VALUE_FOUND, AZURE_CREDENTIAL + _clientId, azureCredentials), e);
                            }
                        }
                    }
                }
            }

            // Under wallet override for a service principal with no credentials location, the
            // password supplied with the connection is used as the client secret.
            if (azureCredentials == null && WalletOverride && tokenAuth == OracleTokenAuth.AzureServicePrincipal)
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_CLIENT_SECRET, securePassw);

            }

            // The certificate comes only from the connection option. Application id URI and tenant
            // id take the connection option first and fall back to SqlNetOraConfig.
            if (connOption.ClientCertificate != null)
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_CLIENT_CERTIFICATE, connOption.ClientCertificate);
            }

            if (connOption.DatabaseApplicationIdUri != null)
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_DB_APPID_URI, connOption.DatabaseApplicationIdUri);
            }
            else if (snoConfig.AzureDbAppIdUri != null)
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_DB_APPID_URI, snoConfig.AzureDbAppIdUri);
            }

            if (connOption.TenantId != null)
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_TENANTID, connOption.TenantId);
            }
            else if (snoConfig.TenantId != null)
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_TENANTID, snoConfig.TenantId);
            }

            // readonly fixes only the reference: AddNewClientSecret still changes this same
            // dictionary afterwards.
            m_tokenParameters = tokenParams;
        }
        /// <summary>
        /// The OCI flow is stored under the same AUTH_PARAM_AZURE_FLOW key the Azure constructor
        /// uses, and each string argument is added only when it is non-null and non-empty.
        /// </summary>
        public TokenConfiguration(
          AbstractTokenAuthentication abstractTokenAuthentication,
          OracleTokenAuth tokenAuth,
          string configFile,
          string profile,
          string compartment,
          string database,
          string userId)
        {
            AbstractTokenAuthentication = abstractTokenAuthentication;

            var tokenParams = new Dictionary<int, object>
            {
                { (int) TokenParameters.AUTH_PARAM_AZURE_FLOW, tokenAuth },
            };

            if (!string.IsNullOrEmpty(configFile))
            {
                tokenParams.Add((int)TokenParameters.OCI_AUTH_PARAM_CONFIG_FILE, configFile);
            }

            if (!string.IsNullOrEmpty(profile))
            {
                tokenParams.Add((int)TokenParameters.OCI_AUTH_PARAM_PROFILE, profile);
            }

            if (!string.IsNullOrEmpty(compartment))
            {
                tokenParams.Add((int)TokenParameters.OCI_AUTH_PARAM_COMPARTMENT, compartment);
            }

            if (!string.IsNullOrEmpty(database))
            {
                tokenParams.Add((int)TokenParameters.OCI_AUTH_PARAM_DATABASE, database);
            }

            if (!string.IsNullOrEmpty(userId))
            {
                tokenParams.Add((int)TokenParameters.AUTH_PARAM_USERNAME, userId);
            }

            m_tokenParameters = tokenParams;
        }

        public AbstractTokenAuthentication AbstractTokenAuthentication { get; }

        /// <summary>
        /// Returns false with default(T) when the id is missing, when the stored value is null, or
        /// when it is not a T. For example, asking for a string under a key that holds an
        /// OracleOpaqueString gives false.
        /// </summary>
        public bool TryGetTokenParameterValue<T>(int identifier, out T paramValue)
        {
            paramValue = default;

            if (m_tokenParameters.TryGetValue(identifier, out object foundValue) &&
                foundValue is T typedValue)
            {
                paramValue = typedValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any earlier entry is removed first because Dictionary.Add throws on a duplicate key, so
        /// repeated calls keep only the latest secret.
        /// </summary>
        public void AddNewClientSecret(object newClientSecret)
        {
            if (m_tokenParameters.ContainsKey((int)TokenParameters.AUTH_PARAM_NEW_CLIENT_SECRET))
            {
                m_tokenParameters.Remove((int)TokenParameters.AUTH_PARAM_NEW_CLIENT_SECRET);
            }
            m_tokenParameters.Add((int)TokenParameters.AUTH_PARAM_NEW_CLIENT_SECRET, newClientSecret);
        }
    }
}
