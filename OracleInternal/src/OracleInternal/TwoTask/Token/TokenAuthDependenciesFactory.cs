/*
 * Hands out the Azure and OCI token authentication providers, each created on first access through
 * Lazy<T> and reused afterwards. Lazy<T> built from a factory delegate alone is thread-safe in
 * execution and publication, so concurrent first calls run each factory method at most once. Both
 * factory methods return the GetInstanceSingleton result of their provider class.
 */
using System;
using System.Diagnostics.Tracing;
using Oracle.ManagedDataAccess.Azure;
using Oracle.ManagedDataAccess.Oci;

namespace OracleInternal.TwoTask.Token
{
    /// <summary>
    /// Dependencies used for creation of Token Authentication Provider.
    /// </summary>
    internal static class TokenAuthDependenciesFactory
    {
        static readonly Lazy<ITokenAuthenticationProvider> AzureTokenProviderInstance =
            new Lazy<ITokenAuthenticationProvider>(GetAzureTokenProviderInstance);

        static readonly Lazy<ITokenAuthenticationProvider> OciTokenProviderInstance =
            new Lazy<ITokenAuthenticationProvider>(GetOciTokenProviderInstance);

        internal static ITokenAuthenticationProvider AzureTokenProvider => AzureTokenProviderInstance.Value;

        internal static ITokenAuthenticationProvider OciTokenProvider => OciTokenProviderInstance.Value;

        private static ITokenAuthenticationProvider GetAzureTokenProviderInstance() =>
            ActiveDirectoryTokenAuthenticationProvider.GetInstanceSingleton();

        private static ITokenAuthenticationProvider GetOciTokenProviderInstance() =>
            OciTokenAuthenticationProvider.GetInstanceSingleton();
    }
}
