using System.Collections.Generic;

namespace LANLADOR.Database.Abstractions
{
    /// <summary>
    /// Maps a connection name to its connection string.
    /// </summary>
    public interface IDatabaseConnectionDictionary : IDictionary<string, string>
    {
        /// <summary>
        /// Exposes the comparer that decides whether two connection names count as equal.
        /// </summary>
        System.StringComparer GetEqualityComparer();
    }
}
