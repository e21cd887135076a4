using LANLADOR.Database.Abstractions;

namespace LANLADOR.Database.SQL.OracleManagedDataAccessCore
{
    /// <summary>
    /// Describes <see cref="DatabaseAsync"/>: an asynchronous Oracle engine that runs SQL.
    /// </summary>
    internal sealed class DatabaseInformation : IDatabaseInformation
    {
        public bool IsAsyncEngine() => true;

        public string GetQueryEngine() => "Oracle";

        public string GetQueryLanguage() => "SQL";
    }
}
