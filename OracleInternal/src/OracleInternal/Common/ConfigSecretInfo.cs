/*
 * Base for provider-specific secret details; its provider type selects the retrieval path in
 * ConfigSecret.
 */
namespace OracleInternal.Common
{
  internal abstract class ConfigSecretInfo
  {
    // Current secret provider type
    internal SecretProviderType m_providerType;

    internal ConfigSecretInfo(SecretProviderType providerType)
    {
      m_providerType = providerType;
    }
  }
}
