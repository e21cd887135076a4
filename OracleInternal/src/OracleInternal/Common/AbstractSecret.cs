using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Common
{
  internal abstract class AbstractSecret
  {
    #region Constants

    // Azure secret URL label
    internal const string AZURE_SECRET_LABELNAMEKEY = "AZUREVAULT";

    // OCI secret URL label
    internal const string OCI_SECRET_LABELNAMEKEY = "OCIVAULT";

    // Base64 secret URL label 
    internal const string BASE64_SECRET_LABELNAMEKEY = "BASE64";

    // Secret JSON Constants

    // Authentication object in result JSON
    internal const string SECRET_AUTH = "AUTHENTICATION";

    // Secret type object in result JSON
    internal const string SECRET_TYPE = "TYPE";

    // Secret value in result JSON
    internal const string SECRET_VALUE = "VALUE";

    // Secret Authentication method value in result JSON
    internal const string SECRET_AUTH_METHOD = "METHOD";

    // Secret versionnumber in result JSON
    internal const string SECRET_VERSION_NUMBER = "VERSIONNUMBER";

    // Secret stage in result JSON
    internal const string SECRET_STAGE = "STAGE";

    #endregion

    #region Methods

    #region Static methods

    /// <summary>
    /// Blank names give Null and never throw; unknown names throw. Matching is case-insensitive
    /// after trimming.
    /// </summary>
    internal static SecretProviderType GetProviderType(string providerName)
    {
      // not null or white space. letter case does not have to match.
      if (!string.IsNullOrWhiteSpace(providerName))
        providerName = providerName.Trim().ToUpperInvariant();
      else 
        return SecretProviderType.Null;

      switch (providerName)
      {
        case AZURE_SECRET_LABELNAMEKEY:
          return SecretProviderType.Azure;
        case OCI_SECRET_LABELNAMEKEY:
          return SecretProviderType.OCI;
        case BASE64_SECRET_LABELNAMEKEY:
          return SecretProviderType.Base64;
        default:
          throw new OracleException(ResourceStringConstants.CONFIG_INVALID_SECRET_URL, OracleTraceClassName.AbstractSecret.ToString(), OracleTraceFuncName.GetProviderType.ToString(), OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CONFIG_INVALID_SECRET_URL, providerName));
      }

    }
    #endregion

    #endregion

  }
}
