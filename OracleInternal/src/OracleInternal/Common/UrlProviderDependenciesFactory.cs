/*
 * Calls the Azure and OCI secret readers and turns any failure into an OracleException that names
 * the provider type and the secret being read.
 */
using Oracle.ManagedDataAccess.Client;
using System;

namespace OracleInternal.Common
{
  /// <summary>
  /// Responsible for creating a connection object of the type that the Url provider needs, depending on the execution environment
  /// </summary>
  internal sealed class UrlProviderDependenciesFactory
  {
    /// <summary>
    /// The private constructor means the class is used only through its static methods.
    /// </summary>
    private UrlProviderDependenciesFactory()
    {
    }

    internal static string GetAzureSecret(ConfigSecretInfo secretInfo)
    {
      try
      {
        return Oracle.ManagedDataAccess.Azure.AzureSecret.GetSecret(secretInfo);
      }
      catch (Exception e)
      {
        // The error message casts to AzureSecretInfo to name the secret, so callers must pass that
        // subtype; the original exception is kept as the inner exception.
        throw new OracleException(ResourceStringConstants.CONFIG_INVALID_SECRET, OracleTraceClassName.ConfigSecretProvider.ToString(), OracleTraceFuncName.GetSecretContent.ToString(), OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CONFIG_INVALID_SECRET, secretInfo.m_providerType.ToString(), ((AzureSecretInfo)secretInfo).m_secretName), e);
      }
    }

    internal static string GetOciSecret(ConfigSecretInfo secretInfo)
    {
      try
      {
        return Oracle.ManagedDataAccess.Oci.OciSecret.GetSecret(secretInfo);
      }
      catch (Exception e)
      {
        // For OCI the secret is named by its OCID in the error message.
        throw new OracleException(ResourceStringConstants.CONFIG_INVALID_SECRET, OracleTraceClassName.ConfigSecretProvider.ToString(), OracleTraceFuncName.GetSecretContent.ToString(), OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CONFIG_INVALID_SECRET, secretInfo.m_providerType.ToString(), ((OciSecretInfo)secretInfo).m_secretOcid), e);
      }
    }
  }
}
