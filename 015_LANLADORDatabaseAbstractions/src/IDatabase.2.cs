namespace LANLADOR.Database.Abstractions
{
    /// <summary>
    /// Contract for a pluggable database engine. Configure is expected before the getters are used.
    /// </summary>
    public interface IDatabase
    {
        void Configure(IDatabaseConfiguration configuration);
        IDatabaseInformation GetDescription();
        IDatabaseConfiguration GetConfiguration();
    }
}
