/*
 * Decodes Base64 secrets, either from a raw string or from a Base64SecretInfo. Any decode failure
 * becomes an OracleException that names the Base64 provider type with an empty secret name.
 */
using System;
using System.Text;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Common
{
  internal class Base64Secret : AbstractSecret
  {
    internal static string GetSecret(string base64Secret)
    {
      // simple decode of base 64 string to the secret
      try
      {
        // The decoded bytes are read as UTF-8, so "aGk=" yields "hi"; malformed or null input
        // throws and is wrapped below.
        return Encoding.UTF8.GetString(Convert.FromBase64String(base64Secret));
      }
      catch (Exception innerEx)
      {
        throw new OracleException(ResourceStringConstants.CONFIG_INVALID_SECRET, OracleTraceClassName.ConfigSecretProvider.ToString(), OracleTraceFuncName.GetSecret.ToString(), OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CONFIG_INVALID_SECRET, SecretProviderType.Base64.ToString(), string.Empty), innerEx);
      }
    }

    internal static string GetSecret(ConfigSecretInfo secretInfo, bool bConvertBase64)
    {
      string secret = string.Empty;
      byte[] outputBytes = Array.Empty<byte>();
      try
      {
        // simple decode of base 64 string to the secret
        secret = ((Base64SecretInfo)secretInfo).m_base64Secret;
        // Decoding runs even when bConvertBase64 is false, so the original Base64 text is returned
        // only after it has been checked as valid.
        outputBytes = Convert.FromBase64String(secret);
        return bConvertBase64 ? Encoding.UTF8.GetString(outputBytes) : secret;
      }
      catch (Exception innerEx)
      {
        throw new OracleException(ResourceStringConstants.CONFIG_INVALID_SECRET, OracleTraceClassName.ConfigSecretProvider.ToString(), OracleTraceFuncName.GetSecret.ToString(), OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.CONFIG_INVALID_SECRET, SecretProviderType.Base64.ToString(), string.Empty), innerEx);
      }
      finally
      {
        // The decoded bytes are zeroed whether decoding succeeded or threw.
        Array.Clear(outputBytes, 0, outputBytes.Length);
      }
    }
  }
}
