using System;
using System.Collections.Generic;
using LANLADOR.Database.Abstractions;

namespace LANLADOR.Database.SQL.Abstractions
{
    /// <summary>
    /// Represents a collection of sql connection settings
    /// </summary>
    /// <seealso cref="LANLADOR.Database.Abstractions.IDatabaseConnectionDictionary" />
    public class ConnectionDictionary : Dictionary<string, string>, IDatabaseConnectionDictionary
    {
        /// <summary>
        /// The string comparer
        /// </summary>
        private readonly StringComparer _stringComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionDictionary" /> class.
        /// </summary>
        public ConnectionDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionDictionary"/> class.
        /// </summary>
        /// <param name="stringComparer">The string comparer.</param>
        public ConnectionDictionary(StringComparer stringComparer) : base(stringComparer)
        {
            // The comparer is kept alongside the one passed to the base class, so
            // GetEqualityComparer reports the comparer the dictionary really uses. The copying
            // constructor depends on that.
            _stringComparer = stringComparer;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionDictionary" /> class.
        /// </summary>
        /// <param name="connectionDictionary">The connection dictionary.</param>
        public ConnectionDictionary(IDatabaseConnectionDictionary connectionDictionary) : base(connectionDictionary, connectionDictionary.GetEqualityComparer())
        {
            // A copy keeps the source's key comparison, so a case-sensitive source stays
            // case-sensitive instead of falling back to OrdinalIgnoreCase.
            _stringComparer = connectionDictionary.GetEqualityComparer();
        }

        /// <summary>
        /// Gets the equality comparer that is used to determine equality of keys for the collection.
        /// </summary>
        /// <returns>The stringComparer referrences how to compare keys</returns>
        public StringComparer GetEqualityComparer() => _stringComparer;
    }
}
