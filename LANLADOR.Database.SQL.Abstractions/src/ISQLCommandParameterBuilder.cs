using System.Data;
using System.Data.Common;

#nullable disable

namespace LANLADOR.Database.SQL.Abstractions
{
    /// <summary>
    /// Configures one parameter through chained With calls, each returning the same builder, then
    /// attaches it to its command through Build, which returns that command. The builder is
    /// IDisposable so it can sit in a using block. SQLCommandParameterBuilder builds on Dispose and
    /// adds the parameter only once.
    /// </summary>
    public interface ISQLCommandParameterBuilder : System.IDisposable
    {
        /// <summary>
        /// Builds this instance.
        /// </summary>
        /// <returns></returns>
        ISQLCommand Build();

        /// <summary>
        /// Gets the built parameter.
        /// </summary>
        /// <returns></returns>
        ISQLCommandParameter GetParameter();

        /// <summary>
        /// Sets the type of data.
        /// </summary>
        /// <param name="dataType">Type of the data.</param>
        /// <returns></returns>
        ISQLCommandParameterBuilder WithDataType(DbType dataType);

        /// <summary>
        /// Sets the database direction.
        /// </summary>
        /// <param name="direction">The direction.</param>
        /// <returns></returns>
        ISQLCommandParameterBuilder WithDirection(ParameterDirection direction);

        /// <summary>
        /// Configures a local setting
        /// </summary>
        /// <param name="key">key for the setting</param>
        /// <param name="value">value for the setting</param>
        ISQLCommandParameterBuilder WithLocalSetting(string key, object value);

        /// <summary>
        /// Sets the unique name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        ISQLCommandParameterBuilder WithName(string name);

        /// <summary>
        /// Sets the size.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <returns></returns>
        ISQLCommandParameterBuilder WithSize(int size);

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        ISQLCommandParameterBuilder WithValue(object value);
    }
}
