using LANLADOR.Configuration.Abstractions;

namespace LANLADOR.Database.Abstractions
{
    /// <summary>
    /// Database settings that carry the named connection strings.
    /// </summary>
    public interface IDatabaseConfiguration : IConfiguration
    {
        IDatabaseConnectionDictionary GetConnectionDictionary();
        void                          SetConnectionDictionary(IDatabaseConnectionDictionary connectionDictionary);
    }
}
