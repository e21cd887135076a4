/*
 * Exposes formatter options as a dictionary of named, untyped values.
 */
using System.Collections.Generic;

namespace dorbeTix.Relay.Formatters
{
    public interface IFormatterOptions
    {
        IDictionary<string, object> GetProperties();
    }
}
