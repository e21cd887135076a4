/*
 * String-keyed dictionary of strings that also exposes a StringComparer through
 * GetEqualityComparer.
 */
using System;
using System.Collections.Generic;

namespace LANLADOR.Database.Abstractions
{
    public interface IDatabaseConnectionDictionary : IDictionary<string, string>
    {
        StringComparer GetEqualityComparer();
    }
}
