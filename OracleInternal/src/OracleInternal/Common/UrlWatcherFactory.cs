/*
 * Holds the full type names of an Azure watcher and an OCI watcher, plus constructor signature
 * arrays that each list a single UrlProviderCache parameter.
 */
using System;

using OracleInternal.Common;
using OracleInternal.ConnectionPool;

namespace OracleInternal.Common
{
  internal sealed class UrlWatcherFactory
  {
    private const string AZURE_WATCHER_FULL_NAME = "Oracle.ManagedDataAccess.Azure.AzureWatcher";
    private const string OCI_WATCHER_FULL_NAME = "Oracle.ManagedDataAccess.Oci.OciWatcher";

    private static Type[] AzureWatcherConstructorTypes = { typeof(UrlProviderCache) };

    private static Type[] OciWatcherConstructorTypes = { typeof(UrlProviderCache) };
  }
}
