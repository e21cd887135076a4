using LANLADOR.Database.SQL.OracleManagedDataAccess.Abstractions.Configuration;

namespace LANLADOR.Database.SQL.OracleManagedDataAccessCore.Configuration
{
    /// <summary>
    /// Configuration of <see cref="DatabaseAsync"/>: its connection dictionary becomes the
    /// connection string.
    /// </summary>
    public class DatabaseAsyncConfiguration : ADatabaseConfiguration
    {
    }
}
