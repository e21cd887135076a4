namespace OracleInternal.Common
{
  //Abstract base class for all URL secret providers.  Abstract is internal,
  //it is not visible to the user.
  internal abstract class AbstractVaultProvider : AbstractUrlProvider
  {
    protected AbstractVaultProvider(SecretUrl secretUrl) : base(secretUrl)
    {
    }

    /// <summary>
    /// The cast holds because the only constructor takes a SecretUrl.
    /// </summary>
    internal SecretUrl SecretUrl
    {
      get { return (SecretUrl)m_providerUrl; }
    }
  }
}
