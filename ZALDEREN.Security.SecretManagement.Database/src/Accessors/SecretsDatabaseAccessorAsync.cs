/*
 * Every public method builds its command through CreateCommandAsync, which opens the connection
 * and binds the parameters, then runs it with the matching ISQLDatabaseAsync call. Reads go
 * through QueryAsync, which turns the returned DataTable into SecretEntity objects. Create and
 * update run the same insert, and the version written is one past the highest already stored under
 * the name.
 */
using System.Data;
using ZALDEREN.Security.SecretManagement.Database.Models;
using ZALDEREN.Security.SecretManagement.Database.Utility;
using LANLADOR.Database.SQL.Abstractions;
using Microsoft.Extensions.Logging;

namespace ZALDEREN.Security.SecretManagement.Database.Accessors;

/// <summary>
/// Runs the secrets table's SQL (sql/secrets.sql) on the database, opening its connection when
/// needed. Every value is a parameter, each named once and added in the order it appears, since
/// Oracle binds by position. The SQL stays within what SQLite, the Oracle stand-in, also runs, so
/// the newest version is found with MAX or in code, and dates come from here.
/// </summary>
internal sealed class SecretsDatabaseAccessorAsync : ISecretsDatabaseAccessorAsync
{
    /// <summary>
    /// The alias s lets the subquery in ListSecretsAsync refer to the outer row.
    /// </summary>
    private const string SELECT_SECRETS = "SELECT ID, NAME, SECRET, SALT, VERSION, CREATEDDATE, CREATEDBYAPP FROM SECRETS s";

    /// <summary>
    /// Adds a row with the next free ID and the secret's next version, which is 1 for a new one.
    /// </summary>
    private const string INSERT_VERSION = @"
        INSERT INTO SECRETS (ID, NAME, SECRET, SALT, VERSION, DESCRIPTION, CREATEDDATE, CREATEDBYAPP)
        VALUES ((SELECT COALESCE(MAX(ID), 0) + 1 FROM SECRETS), :name, :secret, :salt,
                (SELECT COALESCE(MAX(VERSION), 0) + 1 FROM SECRETS WHERE NAME = :versionName),
                :description, :createdDate, :createdByApp)";

    private readonly ISQLDatabaseAsync _database;
    private readonly ILogger<SecretsDatabaseAccessorAsync> _logger;
    /// <summary>
    /// Supplies the AppIdentifier written as CREATEDBYAPP on each insert.
    /// </summary>
    private readonly Context _context;

    public SecretsDatabaseAccessorAsync(ISQLDatabaseAsync database, ILogger<SecretsDatabaseAccessorAsync> logger, Context context)
    {
        _database = database;
        _logger = logger;
        _context = context;
    }

    public async Task<SecretEntity> GetSecretAsync(string secretId, CancellationToken cancellationToken = default)
    {
        // Fetches every version of the name and picks the highest in memory: for versions 1, 2 and
        // 3 it returns the row with 3. With no rows, FirstOrDefault gives null.
        List<SecretEntity> versions = await QueryAsync($"{SELECT_SECRETS} WHERE NAME = :name", cancellationToken, ("name", secretId));
        return versions.OrderByDescending(x => x.Version).FirstOrDefault();
    }

    public async Task<SecretEntity> GetSecretAsync(string secretId, int version, CancellationToken cancellationToken = default)
    {
        // A version never written gives an empty list, and so null.
        List<SecretEntity> versions = await QueryAsync($"{SELECT_SECRETS} WHERE NAME = :name AND VERSION = :version", cancellationToken, ("name", secretId), ("version", version));
        return versions.FirstOrDefault();
    }

    public Task CreateSecretAsync(string secretId, string encryptedValue, string salt, string description, CancellationToken cancellationToken = default)
        => InsertVersionAsync(secretId, encryptedValue, salt, description, cancellationToken);

    public Task UpdateSecretAsync(string secretId, string encryptedValue, string salt, string description, CancellationToken cancellationToken = default)
        => InsertVersionAsync(secretId, encryptedValue, salt, description, cancellationToken);

    public async Task DeleteSecretAsync(string secretId, CancellationToken cancellationToken = default)
    {
        // Deletes all rows with the name, and the affected row count is ignored.
        ISQLCommand command = await CreateCommandAsync("DELETE FROM SECRETS WHERE NAME = :name", cancellationToken, ("name", secretId));
        await _database.ExecuteNonQueryAsync(command, cancellationToken);
    }

    /// <summary>
    /// The correlated subquery keeps, for each name, only the rows at that name's highest version,
    /// sorted by name.
    /// </summary>
    public async Task<IEnumerable<SecretEntity>> ListSecretsAsync(CancellationToken cancellationToken = default)
        => await QueryAsync($"{SELECT_SECRETS} WHERE VERSION = (SELECT MAX(VERSION) FROM SECRETS m WHERE m.NAME = s.NAME) ORDER BY NAME", cancellationToken);

    public async Task<bool> SecretExistsAsync(string secretId, CancellationToken cancellationToken = default)
    {
        ISQLCommand command = await CreateCommandAsync("SELECT COUNT(*) FROM SECRETS WHERE NAME = :name", cancellationToken, ("name", secretId));
        // COUNT(*) comes back as an object whose numeric type depends on the provider, so
        // Convert.ToInt32 reads it whatever that type is.
        return Convert.ToInt32(await _database.ExecuteScalarAsync(command, cancellationToken)) > 0;
    }

    private async Task InsertVersionAsync(string secretId, string encryptedValue, string salt, string description, CancellationToken cancellationToken)
    {
        // versionName repeats secretId. For a name "db" holding versions 1 and 2, the insert
        // writes version 3, and a new name gets 1. DateTime.UtcNow stamps the row in UTC.
        ISQLCommand command = await CreateCommandAsync(INSERT_VERSION, cancellationToken,
            ("name", secretId), ("secret", encryptedValue), ("salt", salt), ("versionName", secretId),
            ("description", description), ("createdDate", DateTime.UtcNow), ("createdByApp", _context.AppIdentifier));
        await _database.ExecuteNonQueryAsync(command, cancellationToken);
    }

    private async Task<List<SecretEntity>> QueryAsync(string text, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        ISQLCommand command = await CreateCommandAsync(text, cancellationToken, parameters);
        DataTable table = await _database.ExecuteQueryAsync(command, cancellationToken);
        return table.ToList<SecretEntity>();
    }

    private async Task<ISQLCommand> CreateCommandAsync(string text, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        _logger.LogDebug("Running {Sql}", text);
        // This runs before every command, so callers need not open the connection themselves.
        await _database.OpenConnectionAsync(cancellationToken);

        ISQLCommand command = await _database.CreateCommandAsync(cancellationToken);
        command.SetText(text);
        foreach ((string name, object value) in parameters)
        {
            using ISQLCommandParameterBuilder builder = command.CreateParameter();
            // A null value becomes DBNull.Value, so a null description or salt is written as SQL
            // NULL.
            builder.WithName(name).WithValue(value ?? DBNull.Value);
        }

        return command;
    }
}
