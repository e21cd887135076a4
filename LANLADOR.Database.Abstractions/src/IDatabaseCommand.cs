namespace LANLADOR.Database.Abstractions
{
    /// <summary>
    /// Marker for a command that a database engine executes.
    /// </summary>
    public interface IDatabaseCommand
    {
    }
}
