// Stand-in for the Oracle database, which cannot run here. It supplies the one Oracle client type
// the database layer uses, OracleClientFactory.Instance, and hands every call on to SQLite
// (Microsoft.Data.Sqlite binds ":name" parameters as Oracle does). The database layer
// (LANLADOR.Database.SQL.OracleManagedDataAccessCore) builds against it instead of
// the Oracle.ManagedDataAccess.Core package when built with -p:OracleStandIn=true; the connection
// string is then "Data Source=/path/to/file.db".
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client;

public sealed class OracleClientFactory : DbProviderFactory
{
    public static readonly OracleClientFactory Instance = new();

    public override DbConnection CreateConnection() => SqliteFactory.Instance.CreateConnection();

    public override DbCommand CreateCommand() => SqliteFactory.Instance.CreateCommand();

    public override DbParameter CreateParameter() => SqliteFactory.Instance.CreateParameter();
}
