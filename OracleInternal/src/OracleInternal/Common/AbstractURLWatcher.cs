/*
 * Base for watchers that track configuration URLs grouped under string keys and, when a message
 * arrives for a key, mark every URL in that group dirty in the shared provider cache. Subclasses
 * decide how URLs are added and removed and how a message is turned into a key.
 */
using OracleInternal.ConnectionPool;
using System.Collections.Generic;

namespace OracleInternal.Common
{
  abstract class AbstractURLWatcher
  {
    protected UrlProviderCache m_cache;
    protected Dictionary<string, HashSet<ConfigUrl>> m_watchedConfigUrls;

    public abstract void AddConfigUrl(ConfigUrl configUrl);

    public abstract void RemoveConfigUrl(ConfigUrl configUrl);

    public abstract bool IsConfigUrlWatched(ConfigUrl configUrl);
    protected abstract void ProcessMessage(string message);

    //CONSTRUCTOR

    public AbstractURLWatcher(UrlProviderCache cache)
    {
      m_cache = cache;
      //KEY : topicName + Service/ Listener / Oracle home name
      //VALUE: list of urls
      m_watchedConfigUrls = new Dictionary<string, HashSet<ConfigUrl>>();
    }

    /// <summary>
    /// Update cache
    /// </summary>
    /// <param name="watchedUrlProvidersKey"></param>
    protected void UpdateCache(string watchedUrlProvidersKey)
    {
      // An unknown key leaves the cache untouched, and this method never changes the dictionary
      // itself.
      if (m_watchedConfigUrls.ContainsKey(watchedUrlProvidersKey))
      {
        foreach (ConfigUrl watchedUrl in m_watchedConfigUrls[watchedUrlProvidersKey])
        {
          m_cache.MarkDirty(watchedUrl);
        }
      }
    }


  }
}
