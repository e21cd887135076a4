using System;
using System.Data;

#nullable disable

namespace LANLADOR.Database.SQL.Abstractions.Generic
{
    /// <summary>
    /// Represents class that builds a <see cref="ISQLCommandParameter"/>
    /// </summary>
    public class SQLCommandParameterBuilder<TCommand, TCommandParameter> : ISQLCommandParameterBuilder
        where TCommand : ISQLCommand
        where TCommandParameter : ISQLCommandParameter
    {
        /// <summary>
        /// The sql command
        /// </summary>
        private readonly TCommand _command;

        /// <summary>
        /// The sql command parameter.
        /// </summary>
        private readonly TCommandParameter _commandParameter;

        /// <summary>
        /// To detect redundant calls
        /// </summary>
        private bool _disposedValue;

        /// <summary>
        /// Determines whether this instance is built.
        /// </summary>
        private bool _isBuilt;

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLCommandParameterBuilder" /> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="commandParameter">The command parameter.</param>
        public SQLCommandParameterBuilder(TCommand command, TCommandParameter commandParameter)
        {
            // Neither argument is checked for null here, so a null only shows up when it is first
            // used.
            _command = command;
            _commandParameter = commandParameter;
        }

        /// <summary>
        /// Prevents a default instance of the <see cref="SQLCommandParameterBuilder"/> class from being created.
        /// </summary>
        private SQLCommandParameterBuilder()
        {
        }

        /// <summary>
        /// Builds this instance.
        /// </summary>
        /// <returns></returns>
        public ISQLCommand Build()
        {
            // Build is idempotent. The parameter is added to the command at most once per builder,
            // however often Build or Dispose runs.
            if (_isBuilt)
            {
                return _command;
            }

            _command.AddParameter(_commandParameter);
            // The flag is set only after AddParameter returns, so if AddParameter throws, a later
            // Build or Dispose tries again.
            _isBuilt = true;
            return _command;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets built parameter.
        /// </summary>
        /// <returns></returns>
        public ISQLCommandParameter GetParameter() => _commandParameter;

        /// <summary>
        /// Sets the data type.
        /// </summary>
        /// <param name="dataType">Type of the data.</param>
        /// <returns></returns>
        public ISQLCommandParameterBuilder WithDataType(DbType dataType)
        {
            // Each With call applies to the parameter at once, not at Build. Calls made after
            // Build still reach the same parameter object that was passed to AddParameter.
            _commandParameter.SetDataType(dataType);
            return this;
        }

        /// <summary>
        /// Sets the direction.
        /// </summary>
        /// <param name="direction">The direction.</param>
        /// <returns></returns>
        public ISQLCommandParameterBuilder WithDirection(ParameterDirection direction)
        {
            _commandParameter.SetDirection(direction);
            return this;
        }

        /// <summary>
        /// Sets the local setting.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public ISQLCommandParameterBuilder WithLocalSetting(string key, object value)
        {
            _commandParameter.ConfigureLocalSetting(key, value);
            return this;
        }

        /// <summary>
        /// Sets the name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public ISQLCommandParameterBuilder WithName(string name)
        {
            _commandParameter.SetName(name);
            return this;
        }

        /// <summary>
        /// Sets the size.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <returns></returns>
        public ISQLCommandParameterBuilder WithSize(int size)
        {
            _commandParameter.SetSize(size);
            return this;
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public ISQLCommandParameterBuilder WithValue(object value)
        {
            _commandParameter.SetValue(value);
            return this;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Disposing attaches the parameter, so a using block around the With calls
                    // adds it without an explicit Build. If Build throws here, _disposedValue
                    // stays false and a second Dispose retries.
                    Build();
                }

                _disposedValue = true;
            }
        }
    }
}
