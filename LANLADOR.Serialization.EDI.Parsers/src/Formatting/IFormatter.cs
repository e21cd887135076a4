namespace LANLADOR.Formatting.Abstractions
{
    /// <summary>
    /// Marker for a formatter that changes a whole document.
    /// </summary>
    public interface IFormatter
    {
    }
}
