/*
 * Extends IConfiguration with a getter and setter for a dictionary of database connections.
 */
using LANLADOR.Configuration.Abstractions;

namespace LANLADOR.Database.Abstractions
{
    public interface IDatabaseConfiguration : IConfiguration
    {
        IDatabaseConnectionDictionary GetConnectionDictionary();

        void SetConnectionDictionary(IDatabaseConnectionDictionary connectionDictionary);
    }
}
