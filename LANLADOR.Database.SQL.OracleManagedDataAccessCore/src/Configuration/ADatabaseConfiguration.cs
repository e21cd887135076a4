/*
 * Holds the Oracle connection properties and two automatic-trimming flags behind the generic
 * configuration interfaces. Each Get/Is/Set method reads or writes the matching public property,
 * so either access style gives the same state. Any incoming connection dictionary is stored as a
 * ConnectionDictionary.
 */
using LANLADOR.Configuration.Abstractions;
using LANLADOR.Database.Abstractions;
using LANLADOR.Database.SQL.Abstractions;

namespace LANLADOR.Database.SQL.OracleManagedDataAccess.Abstractions.Configuration
{
    /// <summary>
    /// Base class for Oracle database configurations.
    /// </summary>
    public abstract class ADatabaseConfiguration : IDatabaseConfiguration, IConfiguration
    {
        /// <summary>
        /// ConnectionProperties stays null until assigned, so GetConnectionDictionary can return
        /// null.
        /// </summary>
        public ADatabaseConfiguration()
        {
            
        }

        /// <summary>
        /// <see cref="ConnectionDictionary"/>
        /// </summary>
        public ConnectionDictionary ConnectionProperties { get; set; }
        
        /// <summary>
        /// Whether to enable or disable the trimming of fixed sized chars automatically
        /// </summary>
        public bool TrimFixedSizeChars { get; set; } = true;
        /// <summary>
        /// Whether to enable or disable the trimming of varchars automatically
        /// </summary>
        public bool TrimVarChars { get; set; } = false;
        
        public IDatabaseConnectionDictionary GetConnectionDictionary()
        {
            return this.ConnectionProperties;
        }

        /// <summary>
        /// Returns true unless changed, because fixed-size char trimming defaults to on while
        /// varchar trimming defaults to off.
        /// </summary>
        public bool IsTrimFixedSizeCharsEnabled()
        {
            return this.TrimFixedSizeChars;
        }

        public bool IsTrimVarCharsEnabled()
        {
            return this.TrimVarChars;
        }

        public void SetConnectionDictionary(IDatabaseConnectionDictionary connectionDictionary)
        {
            // A null argument clears the stored dictionary instead of throwing.
            if (connectionDictionary == null)
            {
                this.ConnectionProperties = null;
                return;
            }

            // An existing ConnectionDictionary is kept as the same instance, not rebuilt.
            if (connectionDictionary is ConnectionDictionary connectionDict)
            {
                this.ConnectionProperties = connectionDict;
            }
            else
            {
                // Any other implementation is passed to the ConnectionDictionary constructor to
                // get the concrete type the property requires.
                this.ConnectionProperties = new ConnectionDictionary(connectionDictionary);
            }
        }

        public void SetTrimFixedSizeChars(bool enabled)
        {
            this.TrimFixedSizeChars = enabled;
        }

        public void SetTrimVarCharsChars(bool enabled)
        {
            this.TrimVarChars = enabled;
        }
    }
}
