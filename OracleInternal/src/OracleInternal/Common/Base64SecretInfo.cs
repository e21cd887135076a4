/*
 * Holds a still-encoded Base64 secret, tagged with the Base64 provider type, for
 * Base64Secret.GetSecret to decode.
 */
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Common
{
  internal class Base64SecretInfo : ConfigSecretInfo
  {
    internal string m_base64Secret;

    internal Base64SecretInfo(string base64Secret) : base(SecretProviderType.Base64)
    {
      m_base64Secret = base64Secret;
    }

  }
}
