using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Common
{
  /// <summary>
  /// Holds the parsed parts of a secret URI. Either auth options or an explicit UrlAuth can be
  /// supplied, but not both through one constructor.
  /// </summary>
  internal class AzureSecretInfo : ConfigSecretInfo
  {
    #region Constants

    // Azure keyvault hostname identifier
    internal const string AZURE_SECRET_NAMEID = ".VAULT.AZURE.NET";

    // Azure keyvault secret path identifier
    internal const string AZURE_SECRET_ID = "SECRETS/";

    #endregion

    #region Fields

    internal Dictionary<string, object> m_authOptions;

    // Managed Identity or Azure AD service princpal
    private UrlAuth m_azureAuth;

    internal string m_keyVaultName;   //Name of the Azure keyvault

    internal string m_secretName;     //Name of the Azure secret

    internal string m_secretVersion;  //Version of the Azure secret

    #endregion

    #region Methods

    #region Exposed methods

    /// <summary>
    /// Retrieves Azure keyvault name, secret name and secret version from the Azure 
    /// secret URI (ie. https://{keyvault-name}.vault.azure.net/secrets/{secret-name}/{secret-version}
    /// </summary>
    /// <param name="secretUriString"></param>
    /// <param name="keyVaultName"></param>
    /// <param name="secretName"></param>
    /// <param name="secretVersion"></param>
    /// <returns></returns>
    internal static bool ExtractAzureSecretInfo(string secretUriString, out string keyVaultName, out string secretName, out string secretVersion)
    {
      // Every failure, including those thrown inside the try, comes out as an ArgumentException
      // with URL_INVALID that wraps the cause.
      Uri secretUri;

      try
      {
        keyVaultName = null;
        secretName = null;
        secretVersion = null;
        if (!ProviderUrl.TryCreateUri(secretUriString, out secretUri))
        {
          throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, secretUriString));
        }

        if (secretUri.Host.EndsWith(AZURE_SECRET_NAMEID, System.StringComparison.InvariantCultureIgnoreCase))
        {
          // Get keyvault name from host name
          if (secretUri.Host.Length - AZURE_SECRET_NAMEID.Length > 0)
            keyVaultName = secretUri.Host.Substring(0, secretUri.Host.Length - AZURE_SECRET_NAMEID.Length);
          else
            throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, secretUriString));

          // Get secret name and secret version from path
          if (secretUri.Segments.Length >= 3)
          {
            // Segments keep their trailing slashes, so "/secrets/name/ver" splits into "/",
            // "secrets/", "name/", "ver"; the compare ignores case.
            if (secretUri.Segments[0] == "/" &&
              (string.Compare(secretUri.Segments[1], AZURE_SECRET_ID, true) == 0))
              secretName = secretUri.Segments[2];
            else
              throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, secretUriString));

            // remove any traling delimiter for secret (possible in latest)

            if (secretUri.Segments.Length >= 4)
            {
              // The name keeps its trailing slash only when a version segment follows, and that
              // slash is trimmed here. With no version, secretVersion stays null.
              secretName = secretName.TrimEnd('/');
              secretVersion = secretUri.Segments[3];
            }
          }
          else
            throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, secretUriString));

          return true;
        }
        else
          throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, secretUriString));
      }
      catch (Exception e)
      {
        throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.URL_INVALID, secretUriString), e);
      }
    }

    #endregion

    #region Internal methods

    /// <summary>
    /// Constructs a new AzureSecretInfo which is used to get contents from Azure vault
    /// </summary>
    /// <param name="keyVaultName"></param>
    /// <param name="secretName"></param>
    /// <param name="secretVersion"></param>
    internal AzureSecretInfo(string keyVaultName, string secretName, string secretVersion) : base(SecretProviderType.Azure)
    {
      m_keyVaultName = keyVaultName;
      m_secretName = secretName;
      m_secretVersion = secretVersion;
    }

    internal AzureSecretInfo(Dictionary<string, object> authOptions, string keyVaultName, string secretName, string secretVersion) : this(keyVaultName, secretName, secretVersion)
    {
      m_authOptions = authOptions;
    }

    internal AzureSecretInfo(UrlAuth urlAuth, string keyVaultName, string secretName, string secretVersion) : this(keyVaultName, secretName, secretVersion)
    {
      m_azureAuth = urlAuth;
    }

    internal UrlAuth CloudAuthentication
    {
      get { return m_azureAuth; }
    }

    #endregion

    #endregion
  }
}
