using LANLADOR.Database.SQL.Abstractions;
using LANLADOR.Database.SQL.OracleManagedDataAccessCore;
using LANLADOR.Database.SQL.OracleManagedDataAccessCore.Configuration;

namespace BackEnd.Tests.Database;

/// <summary>
/// A fresh SQLite file for the Oracle stand-in (the tests run with -p:OracleStandIn=true), made
/// from the project's sql files, which the test project copies into its sql folder.
/// </summary>
internal sealed class StandInDatabase : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");

    public StandInDatabase(params string[] sqlFiles)
    {
        ConnectionString = $"Data Source={_file}";
        RunAsync(sqlFiles.Select(f => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sql", f)))).GetAwaiter().GetResult();
    }

    public string ConnectionString { get; }

    /// <summary>
    /// A database object built the way the services build it from a connection string.
    /// </summary>
    public DatabaseAsync Open()
    {
        var configuration = new DatabaseAsyncConfiguration();
        configuration.SetConnectionDictionary(ConnectionObjectParser.ToConnectionDictionary(ConnectionString));
        return new DatabaseAsync(configuration);
    }

    private async Task RunAsync(IEnumerable<string> sql)
    {
        await using var database = Open();
        await database.OpenConnectionAsync();
        foreach (var text in sql)
            await database.ExecuteNonQueryAsync(text);
    }

    public void Dispose() => File.Delete(_file);
}
