/*
 * Registers the database-backed secret managers in a service collection. Both AddSecretManager
 * overloads validate the app identifier and register a scoped ISQLDatabaseAsync built from a
 * connection string. They then share AddServices for the accessor, crypto service, Context and
 * both manager interfaces. The overloads differ only in when the connection string is known: it is
 * fixed at registration, or a factory produces it for each scope.
 */
using ZALDEREN.Security.SecretManagement.Database.Accessors;
using ZALDEREN.Security.SecretManagement.Database.Utility;
using ZALDEREN.Security.SecretManagement.Database.Utility.Helpers;
using LANLADOR.Database.SQL.Abstractions;
using LANLADOR.Database.SQL.OracleManagedDataAccess.Abstractions.Configuration;
using LANLADOR.Database.SQL.OracleManagedDataAccessCore;
using LANLADOR.Database.SQL.OracleManagedDataAccessCore.Configuration;
using LANLADOR.Security.Abstractions.Cryptography.Generic;
using LANLADOR.Security.SecretManagement.Abstractions;
using LANLADOR.Security.Cryptography.Encryption.Basic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZALDEREN.Security.SecretManagement.Database.Extensions;

public static class SecretManagerServiceCollectionExtensions
{
    public static IServiceCollection AddSecretManager(this IServiceCollection services, string appIdentifier, string lanladorSecretsConnectionString)
    {
        ExceptionHelper.ThrowIfNullOrEmpty(appIdentifier, nameof(appIdentifier));
        ExceptionHelper.ThrowIfNullOrEmpty(lanladorSecretsConnectionString, nameof(lanladorSecretsConnectionString));

        // The lambda captures the string, so each scope gets its own DatabaseAsync built from the
        // same connection string.
        services.AddScoped<ISQLDatabaseAsync>(provider => GetSqlDatabaseAsync(lanladorSecretsConnectionString));
        AddServices(services, appIdentifier);
        
        return services;
    }
    public static IServiceCollection AddSecretManager(this IServiceCollection services, string appIdentifier, Func<IServiceProvider, string> connectionStringFactory)
    {
        ExceptionHelper.ThrowIfNullOrEmpty(appIdentifier, nameof(appIdentifier));

        services.AddScoped<ISQLDatabaseAsync>(provider => 
        {
            // The factory runs in each scope that resolves ISQLDatabaseAsync, so an empty result
            // fails at resolution time rather than when AddSecretManager is called.
            string lanladorSecretsConnectionString = connectionStringFactory(provider);
            ExceptionHelper.ThrowIfNullOrEmpty(lanladorSecretsConnectionString, nameof(lanladorSecretsConnectionString));

            return GetSqlDatabaseAsync(lanladorSecretsConnectionString);
        });
        AddServices(services, appIdentifier);
        
        return services;
    }

    private static void AddServices(IServiceCollection services, string appIdentifier)
    {
        // The accessor and the managers are scoped to match the scoped database. The salt
        // generator, crypto service and Context are singletons.
        services.AddScoped<ISecretsDatabaseAccessorAsync, SecretsDatabaseAccessorAsync>();
        services.AddSingleton<ISaltGenerator<string>, B64StringSaltGenerator>(); 
        services.AddSingleton<ISecretCryptoService, DefaultSecretCryptoService>();

        // Context carries the app identifier for the accessor, with one instance for the whole
        // container.
        services.AddSingleton(_ => new Context { AppIdentifier = appIdentifier });
        // A factory lambda builds this service because DorbeTixDatabaseSecretManagerAsync has only
        // an internal constructor.
        services.AddScoped<ISecretManagerAsync, DorbeTixDatabaseSecretManagerAsync>(provider =>
        {
            ISecretsDatabaseAccessorAsync secretsDatabaseAccessor = provider.GetRequiredService<ISecretsDatabaseAccessorAsync>();
            var logger = provider.GetRequiredService<ILogger<DorbeTixDatabaseSecretManagerAsync>>();
            ISecretCryptoService secretCryptoService = provider.GetRequiredService<ISecretCryptoService>();

            return new DorbeTixDatabaseSecretManagerAsync(secretsDatabaseAccessor, logger, secretCryptoService);
        });
        // The sync manager receives the scoped ISecretManagerAsync registered above, so both
        // interfaces share one instance within a scope.
        services.AddScoped<ISecretManager, DorbeTixDatabaseSecretManager>();
    }

    private static ISQLDatabaseAsync GetSqlDatabaseAsync(string connectionString)
    {
        var config = new DatabaseAsyncConfiguration();
        var connectionDictionary = ConnectionObjectParser.ToConnectionDictionary(connectionString);
        config.SetConnectionDictionary(connectionDictionary);
        
        return new DatabaseAsync(config);
    }
}
