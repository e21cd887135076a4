/*
 * Holds one opaque password from a provider, along with the time it was refreshed and the time it
 * was updated. The constructor stamps both times with one instant. IsEmpty is true only when no
 * password is held. MakeCopy creates a new instance and, under m_urlChangedLock, copies the
 * timestamps and a Copy() of the password into it.
 */
using System;

namespace OracleInternal.Common
{
  internal class VaultPasswInfo : UrlProviderInfo
  {
    /// <summary>
    /// Password in Vault
    /// </summary>
    protected OracleOpaqueString m_opaquePassw;

    /// <summary>
    /// Update passwords from last retrieved time
    /// </summary> 
    protected DateTime m_passwsUpdatedTime;

    internal VaultPasswInfo()
    {
    }

    internal VaultPasswInfo(AbstractUrlProvider configProvider,
                            OracleOpaqueString passw)
      : base(configProvider)
    {
      m_urlRefreshedTime = m_passwsUpdatedTime = System.DateTime.Now;

      m_opaquePassw = passw;
    }

    internal virtual OracleOpaqueString Secret
    {
      get
      {
        // Returns the stored reference itself, so callers share this instance's opaque string
        // object.
        return m_opaquePassw;
      }
    }

    internal override bool IsEmpty
    {
      get
      {
        if (m_opaquePassw == null)
          return true;
        return false;
      }
    }

    internal override UrlProviderInfo MakeCopy()
    {
      VaultPasswInfo vaultInfo = new VaultPasswInfo();

      MakeCopy(vaultInfo);

      return vaultInfo;
    }

    internal override void MakeCopy(UrlProviderInfo providerInfo)
    {
      base.MakeCopy(providerInfo);

      VaultPasswInfo vaultInfo = providerInfo as VaultPasswInfo;

      lock (m_urlChangedLock)
      {
        vaultInfo.m_urlRefreshedTime = m_urlRefreshedTime;
        vaultInfo.m_passwsUpdatedTime = m_passwsUpdatedTime;

        vaultInfo.m_opaquePassw = m_opaquePassw.Copy();
      }
    }
  }
}
