using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using LANLADOR.Database.SQL.Abstractions;
using LANLADOR.Database.SQL.Abstractions.Generic;
using Oracle.ManagedDataAccess.Client;

namespace LANLADOR.Database.SQL.OracleManagedDataAccessCore
{
    /// <summary>
    /// A command over an ADO.NET command made by the Oracle client factory, bound to the connection
    /// of the <see cref="DatabaseAsync"/> that created it. Oracle binds parameters by position, so
    /// they are added in the order they appear in the text. Local settings are kept with the
    /// command only.
    /// </summary>
    internal sealed class SQLCommand : ISQLCommand
    {
        /// <summary>
        /// The local settings.
        /// </summary>
        private readonly Dictionary<string, object> _localSettings = new Dictionary<string, object>();

        /// <summary>
        /// The parameters, in the order they were added.
        /// </summary>
        private readonly List<ISQLCommandParameter> _parameters = new List<ISQLCommandParameter>();

        /// <summary>
        /// The transaction set on this command.
        /// </summary>
        private ISQLTransaction _transaction;

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLCommand"/> class.
        /// </summary>
        /// <param name="command">The ADO.NET command.</param>
        public SQLCommand(DbCommand command)
        {
            Command = command;
        }

        /// <summary>
        /// Gets the ADO.NET command.
        /// </summary>
        public DbCommand Command { get; }

        /// <summary>
        /// Adds the parameter, which must have been made by this library.
        /// </summary>
        public void AddParameter(ISQLCommandParameter parameter)
        {
            Command.Parameters.Add(((SQLCommandParameter)parameter).Parameter);
            _parameters.Add(parameter);
        }

        public void ConfigureLocalSetting(string key, object value) => _localSettings[key] = value;

        /// <summary>
        /// Returns a builder over a new parameter; building or disposing it adds the parameter.
        /// </summary>
        public ISQLCommandParameterBuilder CreateParameter()
            => new SQLCommandParameterBuilder<SQLCommand, SQLCommandParameter>(this, new SQLCommandParameter(OracleClientFactory.Instance.CreateParameter()));

        public CommandType GetCommandType() => Command.CommandType;

        public IDictionary<string, object> GetLocalSettings() => new Dictionary<string, object>(_localSettings);

        public IEnumerable<ISQLCommandParameter> GetParameters() => _parameters.ToList();

        public string GetText() => Command.CommandText;

        public ISQLTransaction GetTransaction() => _transaction;

        public void SetCommandType(CommandType commandType) => Command.CommandType = commandType;

        public void SetText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentNullException(nameof(text));
            }

            Command.CommandText = text;
        }

        public void SetTransaction(ISQLTransaction transaction)
        {
            if (transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            Command.Transaction = ((SQLTransaction)transaction).Transaction;
            _transaction = transaction;
        }
    }
}
