using System.Data.Common;
using LANLADOR.Database.SQL.Abstractions;

namespace LANLADOR.Database.SQL.OracleManagedDataAccessCore
{
    /// <summary>
    /// A transaction begun by <see cref="DatabaseAsync.CreateTransactionAsync"/> on its connection.
    /// </summary>
    internal sealed class SQLTransaction : ISQLTransaction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SQLTransaction"/> class.
        /// </summary>
        /// <param name="transaction">The ADO.NET transaction.</param>
        public SQLTransaction(DbTransaction transaction)
        {
            Transaction = transaction;
        }

        /// <summary>
        /// Gets the ADO.NET transaction.
        /// </summary>
        public DbTransaction Transaction { get; }
    }
}
