namespace LANLADOR.Database.SQL.Abstractions
{
    /// <summary>
    /// A transaction created by an <see cref="ISQLDatabase"/> or <see cref="ISQLDatabaseAsync"/>
    /// and committed or rolled back through the same database.
    /// </summary>
    public interface ISQLTransaction
    {
    }
}
