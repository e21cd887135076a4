using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LANLADOR.Database.Abstractions;
using LANLADOR.Database.SQL.Abstractions;
using LANLADOR.Database.SQL.OracleManagedDataAccessCore.Configuration;
using Oracle.ManagedDataAccess.Client;

namespace LANLADOR.Database.SQL.OracleManagedDataAccessCore
{
    /// <summary>
    /// An Oracle database reached through one connection. Every ADO.NET object comes from
    /// <see cref="OracleClientFactory.Instance"/>, and the connection string is built from the
    /// configuration's connection dictionary when the connection opens. Commands run on the open
    /// connection; disposing closes it.
    /// </summary>
    public class DatabaseAsync : ISQLDatabaseAsync, IDisposable
    {
        /// <summary>
        /// The connection.
        /// </summary>
        private readonly DbConnection _connection = OracleClientFactory.Instance.CreateConnection();

        /// <summary>
        /// The configuration.
        /// </summary>
        private IDatabaseConfiguration _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseAsync"/> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        public DatabaseAsync(DatabaseAsyncConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Replaces the configuration; it applies the next time the connection opens.
        /// </summary>
        public void Configure(IDatabaseConfiguration configuration) => _configuration = configuration;

        public IDatabaseInformation GetDescription() => new DatabaseInformation();

        public IDatabaseConfiguration GetConfiguration() => _configuration;

        public Task CloseConnectionAsync(CancellationToken cancellationToken = default) => _connection.CloseAsync();

        public Task CommitTransactionAsync(ISQLTransaction sqlTransaction, CancellationToken cancellationToken = default)
            => ((SQLTransaction)sqlTransaction).Transaction.CommitAsync(cancellationToken);

        public Task<ISQLCommand> CreateCommandAsync(CancellationToken cancellationToken = default)
            => Task.FromResult<ISQLCommand>(CreateCommand(null));

        public Task<ISQLCommandParameter> CreateCommandParameter(CancellationToken cancellationToken = default)
            => Task.FromResult<ISQLCommandParameter>(new SQLCommandParameter(OracleClientFactory.Instance.CreateParameter()));

        public async Task<ISQLTransaction> CreateTransactionAsync(IsolationLevel isolationLevel = IsolationLevel.Unspecified, CancellationToken cancellationToken = default)
            => new SQLTransaction(await _connection.BeginTransactionAsync(isolationLevel, cancellationToken));

        public async Task<int> ExecuteNonQueryAsync(string commandText, CancellationToken cancellationToken = default)
        {
            var command = CreateCommand(commandText);
            await using (command.Command)
            {
                return await ExecuteNonQueryAsync(command, cancellationToken);
            }
        }

        public Task<int> ExecuteNonQueryAsync(ISQLCommand sqlCommand, CancellationToken cancellationToken = default)
            => ((SQLCommand)sqlCommand).Command.ExecuteNonQueryAsync(cancellationToken);

        /// <summary>
        /// Runs the command as a stored procedure and returns the value of its return-value
        /// parameter, or null when it has none.
        /// </summary>
        public async Task<object> ExecuteProcedureAsync(ISQLCommand sqlCommand, CancellationToken cancellationToken = default)
        {
            sqlCommand.SetCommandType(CommandType.StoredProcedure);
            await ExecuteNonQueryAsync(sqlCommand, cancellationToken);
            return sqlCommand.GetParameters().FirstOrDefault(p => p.GetDirection() == ParameterDirection.ReturnValue)?.GetValue();
        }

        public async Task<DataTable> ExecuteQueryAsync(string commandText, CancellationToken cancellationToken = default)
        {
            var command = CreateCommand(commandText);
            await using (command.Command)
            {
                return await ExecuteQueryAsync(command, cancellationToken);
            }
        }

        public async Task<DataTable> ExecuteQueryAsync(ISQLCommand sqlCommand, CancellationToken cancellationToken = default)
        {
            await using DbDataReader reader = await ((SQLCommand)sqlCommand).Command.ExecuteReaderAsync(cancellationToken);
            var table = new DataTable();
            table.Load(reader);
            return table;
        }

        public async Task<object> ExecuteScalarAsync(string commandText, CancellationToken cancellationToken = default)
        {
            var command = CreateCommand(commandText);
            await using (command.Command)
            {
                return await ExecuteScalarAsync(command, cancellationToken);
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is no row.
        /// </summary>
        public Task<object> ExecuteScalarAsync(ISQLCommand sqlCommand, CancellationToken cancellationToken = default)
            => ((SQLCommand)sqlCommand).Command.ExecuteScalarAsync(cancellationToken);

        /// <summary>
        /// Opens the connection with the configured connection string; does nothing when it is
        /// already open.
        /// </summary>
        public Task OpenConnectionAsync(CancellationToken cancellationToken = default)
        {
            if (_connection.State == ConnectionState.Open)
            {
                return Task.CompletedTask;
            }

            _connection.ConnectionString = ConnectionObjectParser.ToConnectionString(_configuration.GetConnectionDictionary());
            return _connection.OpenAsync(cancellationToken);
        }

        public Task RollbackTransactionAsync(ISQLTransaction sqlTransaction, CancellationToken cancellationToken = default)
            => ((SQLTransaction)sqlTransaction).Transaction.RollbackAsync(cancellationToken);

        /// <summary>
        /// Closes and releases the connection.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _connection.CloseAsync();
            await _connection.DisposeAsync();
        }

        /// <summary>
        /// Closes and releases the connection when a service scope is disposed synchronously.
        /// </summary>
        public void Dispose() => _connection.Dispose();

        /// <summary>
        /// Creates a command on this connection with the given text.
        /// </summary>
        private SQLCommand CreateCommand(string commandText)
        {
            var command = OracleClientFactory.Instance.CreateCommand();
            command.Connection = _connection;
            command.CommandText = commandText;
            return new SQLCommand(command);
        }
    }
}
