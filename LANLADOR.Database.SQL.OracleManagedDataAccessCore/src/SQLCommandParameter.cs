using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using LANLADOR.Database.SQL.Abstractions;

namespace LANLADOR.Database.SQL.OracleManagedDataAccessCore
{
    /// <summary>
    /// A command parameter over an ADO.NET parameter made by the Oracle client factory. Local
    /// settings are kept with the parameter only.
    /// </summary>
    internal sealed class SQLCommandParameter : ISQLCommandParameter
    {
        /// <summary>
        /// The local settings.
        /// </summary>
        private readonly Dictionary<string, object> _localSettings = new Dictionary<string, object>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLCommandParameter"/> class.
        /// </summary>
        /// <param name="parameter">The ADO.NET parameter.</param>
        public SQLCommandParameter(DbParameter parameter)
        {
            Parameter = parameter;
        }

        /// <summary>
        /// Gets the ADO.NET parameter.
        /// </summary>
        public DbParameter Parameter { get; }

        public void ConfigureLocalSetting(string key, object value) => _localSettings[key] = value;

        public DbType GetDataType() => Parameter.DbType;

        public ParameterDirection GetDirection() => Parameter.Direction;

        public IDictionary<string, object> GetLocalSettings() => new Dictionary<string, object>(_localSettings);

        public string GetName() => Parameter.ParameterName;

        public int GetSize() => Parameter.Size;

        public object GetValue() => Parameter.Value;

        public void SetDataType(DbType dataType) => Parameter.DbType = dataType;

        public void SetDirection(ParameterDirection direction) => Parameter.Direction = direction;

        public void SetName(string name) => Parameter.ParameterName = name;

        public void SetSize(int size) => Parameter.Size = size;

        public void SetValue(object value) => Parameter.Value = value;
    }
}
