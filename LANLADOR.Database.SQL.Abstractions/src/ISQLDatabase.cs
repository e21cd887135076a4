using System;
using System.Data;
using System.Data.Common;
#nullable disable

namespace LANLADOR.Database.SQL.Abstractions
{
    /// <summary>
    /// Represents an sql database
    /// </summary>
    public interface ISQLDatabase : IDisposable, Database.Abstractions.IDatabase
    {
        /// <summary>
        /// Closes the connection.
        /// </summary>
        void CloseConnection();

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        /// <param name="sqlTransaction">The sql transaction.</param>
        void CommitTransaction(ISQLTransaction sqlTransaction);

        /// <summary>
        /// Creates the sql command.
        /// </summary>
        /// <returns></returns>
        ISQLCommand CreateCommand();

        /// <summary>
        /// Creates the sql command parameter.
        /// </summary>
        /// <returns></returns>
        ISQLCommandParameter CreateCommandParameter();

        /// <summary>
        /// Creates the transaction.
        /// </summary>
        /// <param name="isolationLevel">The isolation level.</param>
        /// <returns></returns>
        ISQLTransaction CreateTransaction(IsolationLevel isolationLevel = IsolationLevel.Unspecified);

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="commandText">The command text.</param>
        /// <returns></returns>
        int ExecuteNonQuery(string commandText);

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// <param name="sqlCommand">The sql command.</param>
        /// <returns>The number of rows affected / returned</returns>
        int ExecuteNonQuery(ISQLCommand sqlCommand);

        /// <summary>
        /// Executes the procedure.
        /// </summary>
        /// <param name="sqlCommand">The sql command.</param>
        /// <returns></returns>
        object ExecuteProcedure(ISQLCommand sqlCommand);

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="commandText">The command text.</param>
        /// <returns></returns>
        DataTable ExecuteQuery(string commandText);

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="sqlCommand">The sql command.</param>
        /// <returns></returns>
        DataTable ExecuteQuery(ISQLCommand sqlCommand);

        /// <summary>
        /// Executes the scalar.
        /// </summary>
        /// <param name="commandText">The command text.</param>
        /// <returns></returns>
        object ExecuteScalar(string commandText);

        /// <summary>
        /// Executes the scalar.
        /// </summary>
        /// <param name="sqlCommand">The sql command.</param>
        /// <returns></returns>
        object ExecuteScalar(ISQLCommand sqlCommand);

        /// <summary>
        /// Opens the connection.
        /// </summary>
        void OpenConnection();

        /// <summary>
        /// Rolls the back.
        /// </summary>
        /// <param name="sqlTransaction">The sql transaction.</param>
        void RollbackTransaction(ISQLTransaction sqlTransaction);
    }
}
