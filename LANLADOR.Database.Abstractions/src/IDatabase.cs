/*
 * Contract for a database object that takes, returns and describes its configuration.
 */
namespace LANLADOR.Database.Abstractions
{
    public interface IDatabase
    {
        void Configure(IDatabaseConfiguration configuration);

        IDatabaseInformation GetDescription();

        IDatabaseConfiguration GetConfiguration();
    }
}
