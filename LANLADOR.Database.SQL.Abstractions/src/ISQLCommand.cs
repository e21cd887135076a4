using System;
using System.Collections.Generic;
using System.Data;

#nullable disable

namespace LANLADOR.Database.SQL.Abstractions
{
    /// <summary>
    /// Represents a command that acts on a sql database.
    /// </summary>
    public interface ISQLCommand : Database.Abstractions.IDatabaseCommand
    {
        /// <summary>
        /// Adds the parameter.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        void AddParameter(ISQLCommandParameter parameter);

        /// <summary>
        /// Configures a local setting
        /// </summary>
        /// <param name="key">key for the setting</param>
        /// <param name="value">value for the setting</param>
        void ConfigureLocalSetting(string key, object value);

        /// <summary>
        /// Creates a parameter and returns a builder for building strongly typed parameters
        /// </summary>
        /// <returns></returns>
        ISQLCommandParameterBuilder CreateParameter();

        /// <summary>
        /// Gets the type of the command.
        /// </summary>
        /// <returns></returns>
        CommandType GetCommandType();

        /// <summary>
        /// Gets a readonly copy of the local settings
        /// </summary>
        /// <returns></returns>
        IDictionary<string, object> GetLocalSettings();

        /// <summary>
        /// Gets the parameters.
        /// </summary>
        /// <returns></returns>
        IEnumerable<ISQLCommandParameter> GetParameters();

        /// <summary>
        /// Gets the text executed by this command
        /// </summary>
        /// <returns></returns>
        string GetText();

        /// <summary>
        /// Gets the transaction that this instance is associated with.
        /// </summary>
        /// <returns></returns>
        ISQLTransaction GetTransaction();

        /// <summary>
        /// Sets the type of the command.
        /// </summary>
        /// <param name="commandType">Type of the command.</param>
        /// <exception cref="System.ArgumentNullException">If commandType is invalid.</exception>
        void SetCommandType(CommandType commandType);

        /// <summary>
        /// Sets the text property to be used by the command
        /// </summary>
        /// <param name="text">queryText</param>
        /// <exception cref="System.ArgumentNullException">If text is null or empty.</exception>
        void SetText(string text);

        /// <summary>
        /// Sets the transaction to be used by the command
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <exception cref="System.ArgumentNullException">If comand is invalid.</exception>
        void SetTransaction(ISQLTransaction transaction);
    }
}
