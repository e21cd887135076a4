using System.Data;
using System.Threading;
using System.Threading.Tasks;

#nullable disable

namespace LANLADOR.Database.SQL.Abstractions
{
    /// <summary>
    /// Asynchronous counterpart of ISQLDatabase with the same operations. Unlike ISQLDatabase it
    /// does not extend IDisposable, so callers cannot rely on a using block to release an
    /// implementation; it is released with await using instead. Every method takes an optional
    /// CancellationToken that defaults to one that is never cancelled. CreateCommandParameter returns a Task even though its name lacks the
    /// Async suffix, so it must be awaited like the rest. Each Execute method comes as a pair: one
    /// takes raw command text, the other an ISQLCommand that carries its own command type,
    /// parameters and transaction. CommitTransactionAsync and RollbackTransactionAsync take an
    /// ISQLTransaction, such as one created by CreateTransactionAsync.
    /// </summary>
    public interface ISQLDatabaseAsync : System.IAsyncDisposable, Database.Abstractions.IDatabase
    {
        /// <summary>
        /// Closes the connection.
        /// </summary>
        Task CloseConnectionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        /// <param name="sqlTransaction">The sql transaction.</param>
        Task CommitTransactionAsync(ISQLTransaction sqlTransaction, CancellationToken cancellationToken = default);

        /// <summary>
        /// Creates the sql command.
        /// </summary>
        /// <returns></returns>
        Task<ISQLCommand> CreateCommandAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Creates the sql command parameter.
        /// </summary>
        /// <returns></returns>
        Task<ISQLCommandParameter> CreateCommandParameter(CancellationToken cancellationToken = default);

        /// <summary>
        /// Creates the transaction.
        /// </summary>
        /// <param name="isolationLevel">The isolation level.</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ISQLTransaction> CreateTransactionAsync(IsolationLevel isolationLevel = IsolationLevel.Unspecified, CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="commandText">The command text.</param>
        /// <returns></returns>
        Task<int> ExecuteNonQueryAsync(string commandText, CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="sqlCommand">The sql command.</param>
        /// <returns>The number of rows affected / returned</returns>
        Task<int> ExecuteNonQueryAsync(ISQLCommand sqlCommand, CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes the procedure.
        /// </summary>
        /// <param name="sqlCommand">The sql command.</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<object> ExecuteProcedureAsync(ISQLCommand sqlCommand, CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="commandText">The command text.</param>
        /// <returns></returns>
        Task<DataTable> ExecuteQueryAsync(string commandText, CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="sqlCommand">The sql command.</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<DataTable> ExecuteQueryAsync(ISQLCommand sqlCommand, CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes the scalar.
        /// </summary>
        /// <param name="commandText">The command text.</param>
        /// <returns></returns>
        Task<object> ExecuteScalarAsync(string commandText, CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes the scalar.
        /// </summary>
        /// <param name="sqlCommand">The sql command.</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<object> ExecuteScalarAsync(ISQLCommand sqlCommand, CancellationToken cancellationToken = default);

        /// <summary>
        /// Opens the connection.
        /// </summary>
        Task OpenConnectionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Rolls the back.
        /// </summary>
        /// <param name="sqlTransaction">The sql transaction.</param>
        Task RollbackTransactionAsync(ISQLTransaction sqlTransaction, CancellationToken cancellationToken = default);
    }
}
