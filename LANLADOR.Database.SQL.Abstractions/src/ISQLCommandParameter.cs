using System.Collections.Generic;
using System.Data;
#nullable disable

namespace LANLADOR.Database.SQL.Abstractions
{
    /// <summary>
    /// Represents the basis of a sql commmand paramenter that is used by <see cref="ISQLCommand"/>
    /// </summary>
    public interface ISQLCommandParameter
    {
        /// <summary>
        /// Configures a local setting
        /// </summary>
        /// <param name="key">key for the setting</param>
        /// <param name="value">value for the setting</param>
        void ConfigureLocalSetting(string key, object value);

        /// <summary>
        /// Gets the data type.
        /// </summary>
        /// <returns></returns>
        DbType GetDataType();

        /// <summary>
        /// Gets the direction.
        /// </summary>
        /// <returns></returns>
        ParameterDirection GetDirection();

        /// <summary>
        /// Gets a read-only copy of the local settings.
        /// </summary>
        /// <returns></returns>
        IDictionary<string, object> GetLocalSettings();

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <returns></returns>
        string GetName();

        /// <summary>
        /// Gets the size.
        /// </summary>
        /// <returns></returns>
        int GetSize();

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <returns></returns>
        object GetValue();

        /// <summary>
        /// Sets the type of the data.
        /// </summary>
        /// <param name="dataType">Type of the data.</param>
        void SetDataType(DbType dataType);

        /// <summary>
        /// Sets the direction.
        /// </summary>
        /// <param name="direction">The direction.</param>
        void SetDirection(ParameterDirection direction);

        /// <summary>
        /// Sets the name. Should be unique.
        /// </summary>
        /// <param name="name">The name.</param>
        void SetName(string name);

        /// <summary>
        /// Sets the size property.
        /// </summary>
        /// <param name="size">The size.</param>
        void SetSize(int size);

        /// <summary>
        /// Sets the value of the parameter.
        /// </summary>
        /// <param name="value">The value.</param>
        void SetValue(object value);
    }
}
