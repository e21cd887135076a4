/*
 * Maps a parsed provider URL to its provider object by switching on the URL's provider type and
 * delegating construction to UrlProviderDependenciesFactory. The second CreateProvider overload
 * first parses a raw connection string with ProviderUrl.ParseUrl and then runs the same switch.
 * Each typed Create method is a single pass-through call, so supporting another provider type
 * takes a new case and a new helper here.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.IO;
using System.Linq;

namespace OracleInternal.Common
{
    /// <summary>
    /// Helper Classes for creating the Provider Instance from the Provider Type ( UrlProviderType Enum )
    /// </summary>
    internal abstract class ODPUrlProviderFactory
    {
        internal static AbstractUrlProvider CreateAzureConfigProvider(ProviderUrl connStrUrl)
        {
            AbstractUrlProvider connStrProvider =
              UrlProviderDependenciesFactory.CreateAzureConfigProvider(connStrUrl);

            return connStrProvider;
        }

        internal static AbstractUrlProvider CreateOciConfigProvider(ProviderUrl connStrUrl)
        {
            AbstractUrlProvider connStrProvider =
              UrlProviderDependenciesFactory.CreateOciConfigProvider(connStrUrl);

            return connStrProvider;
        }

        internal static AbstractUrlProvider CreateFileConfigProvider(ProviderUrl connStrUrl)
        {
            AbstractUrlProvider connStrProvider = UrlProviderDependenciesFactory.CreateConfigFileProvider(connStrUrl);
            return connStrProvider;
        }

        internal static AbstractUrlProvider CreateAzureVaultProvider(ProviderUrl connStrUrl)
        {
            AbstractUrlProvider connStrProvider = UrlProviderDependenciesFactory.CreateAzureVaultProvider(connStrUrl);
            return connStrProvider;
        }

        internal static AbstractUrlProvider CreateOciVaultProvider(ProviderUrl connStrUrl)
        {
            AbstractUrlProvider connStrProvider = UrlProviderDependenciesFactory.CreateOciVaultProvider(connStrUrl);
            return connStrProvider;
        }

        /// <summary>
        /// Returns null both for a null URL and for a provider type with no case, so callers must
        /// check the result before using it.
        /// </summary>
        internal static AbstractUrlProvider CreateProvider(ProviderUrl connStrUrl)
        {
            if (connStrUrl != null)
            {
                switch (connStrUrl.UrlProviderType)
                {
                    // Azure, OCI and File are configuration sources, each handed to its
                    // configuration provider.
                    case UrlProviderType.Azure:

                        return CreateAzureConfigProvider(connStrUrl);

                    case UrlProviderType.OCI:

                        return CreateOciConfigProvider(connStrUrl);

                    case UrlProviderType.File:

                        return CreateFileConfigProvider(connStrUrl);

                    // Secret_Azure and Secret_OCI are vault secret sources, each handed to its
                    // vault provider.
                    case UrlProviderType.Secret_Azure:

                        return CreateAzureVaultProvider(connStrUrl);

                    case UrlProviderType.Secret_OCI:

                        return CreateOciVaultProvider(connStrUrl);

                    default:

                        return null;
                }
            }

            return null;
        }

        internal static AbstractUrlProvider CreateProvider(UrlProviderType providerType, string userProviderConnStr,
                                                           UrlProviderRequestType requestType, bool bRemoteConfigurationFiltering, string connTnsAdmin)
        {
            // Parse errors surface from ParseUrl before any provider is created. connTnsAdmin is
            // handed to ParseUrl unchanged.
            ProviderUrl connStrUrl = ProviderUrl.ParseUrl(providerType, userProviderConnStr, requestType, bRemoteConfigurationFiltering, connTnsAdmin);

            return CreateProvider(connStrUrl);
        }
    }
}
