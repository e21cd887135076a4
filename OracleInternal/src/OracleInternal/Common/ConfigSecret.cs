/*
 * Routes a secret request to Azure, OCI or Base64 retrieval according to the provider type stored
 * in the ConfigSecretInfo, and returns the secret as a string.
 */
namespace OracleInternal.Common
{
  internal abstract class ConfigSecret
  {
    #region Methods

    #region Static methods

    internal static string GetAzureSecretContent(ConfigSecretInfo secretInfo)
    {
      return UrlProviderDependenciesFactory.GetAzureSecret(secretInfo);
    }

    internal static string GetOciSecretContent(ConfigSecretInfo secretInfo)
    {
      return UrlProviderDependenciesFactory.GetOciSecret(secretInfo);
    }

    internal static string GetSecretContent(ConfigSecretInfo secretInfo, bool bConvertBase64 = true)
    {
      // The info object must be the subtype that matches its provider type, since the Base64 path
      // and the factory's error messages cast to it.
      switch (secretInfo.m_providerType)
      {
        case SecretProviderType.Azure:
          return GetAzureSecretContent(secretInfo);
        case SecretProviderType.OCI:
          return GetOciSecretContent(secretInfo);
        case SecretProviderType.Base64:
          // bConvertBase64 reaches only this path; Azure and OCI lookups ignore it.
          return Base64Secret.GetSecret(secretInfo, bConvertBase64);
        default:
          // Any other provider type, such as Null, is rejected with the type's name in the
          // message.
          throw new Oracle.ManagedDataAccess.Client.OracleException(
            Oracle.ManagedDataAccess.Client.ResourceStringConstants.CONFIG_INVALID_SECRET,
            OracleTraceClassName.ConfigSecretProvider.ToString(),
            OracleTraceFuncName.GetSecretContent.ToString(),
            Oracle.ManagedDataAccess.Client.OracleStringResourceManager.GetErrorMesg(
              Oracle.ManagedDataAccess.Client.ResourceStringConstants.CONFIG_INVALID_SECRET,
              secretInfo.m_providerType.ToString(),
              string.Empty));
      }
    }

    #endregion
    #endregion
  }
}
