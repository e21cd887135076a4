/*
 * Converts between a semicolon-separated key=value connection string and a dictionary in both
 * directions. Parsing trims each key and value, drops pieces without '=', and keeps the last value
 * of a repeated key.
 */
using System;
using System.Text;
using LANLADOR.Database.Abstractions;

namespace LANLADOR.Database.SQL.Abstractions
{
    /// <summary>
    /// Represents class that parses sql connection strings 
    /// </summary>
    public static class ConnectionObjectParser
    {
        /// <summary>
        /// Converts connection string to database connection dictionary
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <returns></returns>
        public static IDatabaseConnectionDictionary ToConnectionDictionary(string connectionString)
        {
            // Keys compare ignoring case, so "Server=a;server=b" leaves one entry with value "b".
            var connectionDictionary = new ConnectionDictionary();

            connectionString = connectionString.Trim();
            var listOfValues = connectionString.Split(';');
            foreach (var keyvalue in listOfValues)
            {
                if (!string.IsNullOrEmpty(keyvalue))
                {
                    // Splitting into at most two parts keeps later '=' in the value:
                    // "Password=a=b" gives key "Password", value "a=b".
                    var keyvaluePair = keyvalue.Split(new[] { '=' }, count: 2);
                    // Pieces without '=', such as "Trusted", are skipped.
                    if (keyvaluePair.Length >= 2)
                        connectionDictionary[keyvaluePair[0].Trim()] = keyvaluePair[1].Trim();
                }
            }

            return connectionDictionary;
        }

        /// <summary>
        /// Converts connection dictionary to a connection string.
        /// </summary>
        /// <param name="connectionDictionary">The connection dictionary.</param>
        /// <returns></returns>
        public static string ToConnectionString(IDatabaseConnectionDictionary connectionDictionary)
        {
            var stringBuilder = new StringBuilder();

            foreach (var keyvalue in connectionDictionary)
            {
                var key = keyvalue.Key.Trim();
                if (!string.IsNullOrEmpty(key))
                {
                    stringBuilder.Append(key);
                    stringBuilder.Append('=');
                    // A null value appends nothing, producing "Key=;".
                    stringBuilder.Append(keyvalue.Value?.Trim());
                    // Every pair ends with ';', e.g. "Server=x;Database=y;"; an empty dictionary
                    // yields an empty string.
                    stringBuilder.Append(';');
                }
            }

            return stringBuilder.ToString();
        }
    }
}
