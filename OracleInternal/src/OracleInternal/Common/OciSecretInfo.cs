using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Common
{
  /// <summary>
  /// Region comes from the OCID unless the auth options give OCI_REGION, which overrides it.
  /// </summary>
  internal class OciSecretInfo : ConfigSecretInfo
  {
    #region Constants

    // OCI Vault Secret Ocid universal identifier: cannot be localized. 
    internal const string OCI_SECRET_ID = ".vaultsecret.";

    #endregion

    #region Fields

    // oci auth options for einstance principal: bypassAuthRedirect in v1
    internal Dictionary<string, object> m_authOptions;

    private UrlAuth m_ociAuth; // user principal auth

    internal string m_regionName; // OCI region name

    internal string m_secretOcid; // OCI secret ocid

    internal string m_versionNumberStr; // Version number string

    internal string m_stageStr; // Stage string

    #endregion

    #region Methods

    #region Exposed methods

    /// <summary>
    /// Takes the segment between the last two dots, and only if the text before it contains
    /// ".vaultsecret."; otherwise it returns null. For "ocid1.vaultsecret.oc1.reg.xyz" this gives
    /// "reg".
    /// </summary>
    internal static string GetRegion(string secretOcid)
    {
      // Get last delimeter to parse region
      int nDotPosition = secretOcid.LastIndexOf('.');
      // With at least ocid1 and characters
      if (nDotPosition > 1)
      {
        // Look for previous delimeter
        int nPrevDotPosition = secretOcid.LastIndexOf('.', nDotPosition - 1);
        if (nPrevDotPosition > 0)
        {
          if (secretOcid.Remove(nPrevDotPosition).Contains(OCI_SECRET_ID))
            return secretOcid.Substring(nPrevDotPosition + 1, nDotPosition - nPrevDotPosition - 1);
        }
      }
      return null;
    }

    #endregion

    internal OciSecretInfo(string secretOcid, string versionNumberStr, string stageStr) : base(SecretProviderType.OCI)
    {
      m_secretOcid = secretOcid;
      m_regionName = GetRegion(m_secretOcid);
      m_versionNumberStr = versionNumberStr;
      m_stageStr = stageStr;
    }

    internal OciSecretInfo(Dictionary<string, object> authOptions, string secretOcid, string versionNumberStr, string stageStr) : this(secretOcid, versionNumberStr, stageStr)
    {
      m_authOptions = authOptions;
      // An explicit OCI_REGION in the options overrides the region parsed from the OCID.
      if (authOptions.ContainsKey("OCI_REGION"))
      {
        m_regionName = authOptions["OCI_REGION"].ToString();
      }
    }

    internal OciSecretInfo(UrlAuth auth, string secretOcid, string versionNumberStr, string stageStr) : this(secretOcid, versionNumberStr, stageStr)
    {
      m_ociAuth = auth;
    }

    internal UrlAuth CloudAuthentication
    {
      get { return m_ociAuth; }
    }
    #endregion
  }
}
