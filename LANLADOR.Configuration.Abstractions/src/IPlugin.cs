namespace LANLADOR.Plugin.Abstractions
{
    /// <summary>
    /// Marker for a service that a host program loads as a plug-in.
    /// </summary>
    public interface IPlugin
    {
    }
}
