/*
 * Builds a complete secret-manager graph by hand, without dependency injection, from an app
 * identifier and a connection string. The constructor wires the same pieces as the DI
 * registration: the database, Context, salt generator, crypto service and accessor. It uses
 * NullLogger, so nothing is logged. Each factory creates one async manager and one sync wrapper
 * over it, and the getters return those same instances for the factory's lifetime.
 */
using ZALDEREN.Security.SecretManagement.Database.Accessors;
using ZALDEREN.Security.SecretManagement.Database.Utility;
using LANLADOR.Database.Abstractions;
using LANLADOR.Database.SQL.Abstractions;
using LANLADOR.Database.SQL.OracleManagedDataAccessCore;
using LANLADOR.Database.SQL.OracleManagedDataAccessCore.Configuration;
using LANLADOR.Security.Abstractions.Cryptography.Generic;
using LANLADOR.Security.SecretManagement.Abstractions;
using LANLADOR.Security.Cryptography.Encryption.Basic;

namespace ZALDEREN.Security.SecretManagement.Database.Factories;

public class SecretManagementFactory : ISecretManagementFactory
{
    private readonly ISecretManagerAsync _secretManagerAsync;
    private readonly ISecretManager _secretManager;
    
    public SecretManagementFactory(string appIdentifier, string lanladorSecretsConnectionString)
    {
        // This check uses string.IsNullOrEmpty and ArgumentException, so whitespace-only values
        // pass here, unlike in AddSecretManager.
        if (string.IsNullOrEmpty(appIdentifier)) throw new ArgumentException("Value cannot be null or empty.", nameof(appIdentifier));
        if (string.IsNullOrEmpty(lanladorSecretsConnectionString)) throw new ArgumentException("Value cannot be null or empty.", nameof(lanladorSecretsConnectionString));

        var sqlDatabase = GetSqlDatabaseAsync(lanladorSecretsConnectionString);
        var context = new Context { AppIdentifier = appIdentifier };
        ISaltGenerator<string> saltGenerator = new B64StringSaltGenerator();
        ISecretCryptoService secretCryptoService = new DefaultSecretCryptoService(saltGenerator);
        ISecretsDatabaseAccessorAsync secretsDatabaseAccessor = new SecretsDatabaseAccessorAsync(sqlDatabase, new NullLogger<SecretsDatabaseAccessorAsync>(), context);

        _secretManagerAsync = new DorbeTixDatabaseSecretManagerAsync(secretsDatabaseAccessor, new NullLogger<DorbeTixDatabaseSecretManagerAsync>(), secretCryptoService);
        // The sync manager wraps this same async instance, so both getters work through one
        // ISQLDatabaseAsync.
        _secretManager = new DorbeTixDatabaseSecretManager(_secretManagerAsync);
    }
    
    public ISecretManagerAsync GetSecretManagerAsync() => _secretManagerAsync;
    public ISecretManager GetSecretManager() => _secretManager;
    
    private static ISQLDatabaseAsync GetSqlDatabaseAsync(string connectionString)
    {
        var config = new DatabaseAsyncConfiguration();
        IDatabaseConnectionDictionary connectionDictionary = ConnectionObjectParser.ToConnectionDictionary(connectionString);
        config.SetConnectionDictionary(connectionDictionary);

        return new DatabaseAsync(config);
    }
}
