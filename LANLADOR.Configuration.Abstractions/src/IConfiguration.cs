namespace LANLADOR.Configuration.Abstractions
{
    /// <summary>
    /// Marker for the settings classes of a component, such as a database or a formatter.
    /// </summary>
    public interface IConfiguration
    {
    }
}
