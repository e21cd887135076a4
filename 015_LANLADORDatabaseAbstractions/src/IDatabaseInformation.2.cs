namespace LANLADOR.Database.Abstractions
{
    /// <summary>
    /// Describes an engine's query engine, query language and async support.
    /// </summary>
    public interface IDatabaseInformation
    {
        bool   IsAsyncEngine();
        string GetQueryEngine();
        string GetQueryLanguage();
    }
}
