/*
 * Describes a database engine: async support, query engine name and query language.
 */
namespace LANLADOR.Database.Abstractions
{
    public interface IDatabaseInformation
    {
        bool IsAsyncEngine();

        string GetQueryEngine();

        string GetQueryLanguage();
    }
}
