using System;
using System.Collections.Generic;
using System.Web;
using System.Linq;

using Oracle.ManagedDataAccess.Client;
using OracleInternal.Security;

namespace OracleInternal.Common
{
  /// <summary>
  /// Base for configuration-store urls. It adds a configuration name and change notification
  /// metadata to the common url state.
  /// </summary>
  internal abstract class ConfigUrl : ProviderUrl
  {
    // configuration name
    protected string m_configName = string.Empty;
    internal bool m_enlistForChangeNotification;
    internal string[] changeNotificationParams;
    internal int m_changeNotifId;
    internal Dictionary<string, string> m_changeNotificationMeta;
    // used to pass change notificaiton id to Trace log from IsSecureConnString
    // see IsSecureConnString. Should not be set anywhere else.
    internal string m_traceChangeNotifId = string.Empty;

    // constructor
    internal ConfigUrl(string                       userProvidedConnStr,
                       string                       userProvidedUrlSource,
                       OracleOpaqueString           opaqueUrlOptions,
                       string                       configName,
                       string                       connKey,
                       Dictionary<string, object>   authParameters,
                       UrlProviderRequestType       requestType,
                       bool                         bFiltering,
                       bool                         enlistForChangeNotifications,
                       Dictionary<string, string>   changeNotificationMeta)
      : base(userProvidedConnStr, 
             userProvidedUrlSource, 
             opaqueUrlOptions, 
             connKey, 
             authParameters, 
             requestType, 
             bFiltering)
    {
        m_enlistForChangeNotification = enlistForChangeNotifications;               
        // Code in this file enumerates this dictionary without checking for null, so it must not
        // be null.
        m_changeNotificationMeta = changeNotificationMeta;
        // Configuration name
        this.m_configName = configName;
    }

    internal string ConfigName
    {
      get { return m_configName; }
    }

    // Secure Url Conn str that the ConfigUrl sub-class
    // won't be able override
    internal override string SecureUrlConnStr
    {
      get
      {
        // The value is cached the same way as in the base property. In addition, a trace line left
        // pending by GetChangeNotifStr is written once, here.
        if (string.IsNullOrEmpty(m_secureConnStr))
        {
          m_secureConnStr = GetSecureUrlStr();
        }

        // traceString is not set else where
        if (ProviderConfig.m_bTraceLevelPrivate && TracingState.s_bTracingStarted
            && !string.IsNullOrEmpty(m_traceChangeNotifId))
        {
            Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Method_External, 
                                OracleTraceClassName.AzureConfigUrl,
                                OracleTraceFuncName.GetSecureUrlStr,
                                m_traceChangeNotifId);

            // Do not flood trace file with the same log.
            // After this method is called the old trace string is forgotten
            m_traceChangeNotifId = string.Empty;
        }

        return m_secureConnStr;
    }
  }


    // return change notification string if the change notification parameters are correct
    // in appsettings file, else return an empty string
    protected string GetChangeNotifStr(string[] changeNotifParamList)
    {
      // An empty list returns an empty string without touching m_changeNotifId.
      if (changeNotifParamList.Length == 0)
      {
        return string.Empty;
      }
      string tempChangeNotifString = string.Empty;
      foreach (KeyValuePair<string, string> change in m_changeNotificationMeta)
      {
        // Only keys in the list are used, in the order the dictionary enumerates them. For
        // example, {A=1, B=2} gives "A=1&B=2" before hashing.
        if (changeNotifParamList.Contains(change.Key))
        {
          tempChangeNotifString += change.Key + "=" + change.Value + IN_OPTIONS_SEPARATOR;
        }
      }
      if (tempChangeNotifString.Length > 0)
      {
        // Drops the trailing '&' left after the last pair.
        tempChangeNotifString = tempChangeNotifString.Substring(0, tempChangeNotifString.Length - 1);
      }
      m_changeNotifId = tempChangeNotifString.GetHashCode();
      // Traced after new connection string and has been generated to measure with tracing enabled and disabled
      if (ProviderConfig.m_bTraceLevelPrivate && TracingState.s_bTracingStarted)
      {
          Trace.Write(OracleTraceLevel.Private, OracleTraceTag.Method_External,
                                  OracleTraceClassName.AzureConfigUrl,
                                  OracleTraceFuncName.GetSecureUrlStr,
                                 string.Format("Change_Notification_ID for '{0}' = {1}", tempChangeNotifString,
                                 m_changeNotifId.GetHashCode()));
          m_traceChangeNotifId = string.Empty;
      }
      else if (ProviderConfig.m_bTraceLevelPrivate && !TracingState.s_bTracingStarted)
      { 
          // If tracing has not started yet, the message is held here and written by
          // SecureUrlConnStr on a later access.
          m_traceChangeNotifId = string.Format("Change_Notification_ID for '{0}' = {1}", tempChangeNotifString,
                                   m_changeNotifId.GetHashCode());
      }
      // Returns "&Change_Notification_ID=<hash>", starting with '&', so callers must add it after
      // a '?' option has already been written.
      return string.Format("{0}Change_Notification_ID={1}", IN_OPTIONS_SEPARATOR, 
                            m_changeNotifId.GetHashCode());
    }

    // compare change notif objects
    protected bool CompareChangeNotifMeta(ConfigUrl otherConfigUrl)
    {
      // The counts are checked first so the sort is skipped when the sizes differ. The ordered
      // comparison matches on both key and value, whatever order the entries were inserted in.
      if (m_changeNotificationMeta.Count != otherConfigUrl.m_changeNotificationMeta.Count)
        return false;

      // compare both sets of entries ordered by key
      return otherConfigUrl.m_changeNotificationMeta.OrderBy(meta => meta.Key)
                       .SequenceEqual(m_changeNotificationMeta.OrderBy(otherMeta => otherMeta.Key));    //compare
    }
  }
}
