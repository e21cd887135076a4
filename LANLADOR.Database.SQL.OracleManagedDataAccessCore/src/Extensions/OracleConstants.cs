namespace LANLADOR.Database.SQL.OracleManagedDataAccess.Abstractions.Extensions
{
    /// <summary>
    /// Shared Oracle names, so the "OraDbType" parameter name is written once.
    /// </summary>
    public static class OracleConstants
    {
        /// <summary>
        /// The constant name of the Oracle DbType Data Parameter
        /// </summary>
        public const string ORADBTYPE = @"OraDbType";

    }
}
