namespace OracleInternal.Common
{
  //Abstract base class for all URL configuration providers.  Abstract is internal,
  //it is not visible to the user.
  internal abstract class AbstractConfigProvider : AbstractUrlProvider
  {
    /// <summary>
    /// Initializes an instance of a ConfigProvider.
    /// </summary>
    /// <param name="configUrl">Represents the configUrl.</param>
    protected AbstractConfigProvider(ConfigUrl configUrl) : base(configUrl)
    {
    }

    /// <summary>
    /// The cast holds because the only constructor takes a ConfigUrl.
    /// </summary>
    internal ConfigUrl ConfigUrl
    {
      get { return (ConfigUrl)m_providerUrl; }
    }

  }
}
