/*
 * Caches user-defined type objects for one named cache, keyed by full type name, and caches the
 * SQL names looked up for TOIDs, keyed by the TOID converted to a string. GetUDTType returns a
 * cached type, building it or loading its missing metadata from the database when needed.
 * AddUDTType registers a type built elsewhere and prefers whichever instance has complete
 * metadata. GetUDTSQLName asks the database on the first request for a TOID and reuses the answer
 * afterwards. Every lookup first checks without a lock and takes m_typeCacheLock only to add or
 * complete an entry, while metadata loads share one command that GetMetaData serializes.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using Oracle.ManagedDataAccess.Client;
using OracleInternal.Common;
using OracleInternal.UDT.Common;

namespace OracleInternal.UDT.Types
{
    class UDTTypeCache
    {
        /// <summary>
        /// Both maps are ConcurrentDictionary subclasses, so the unlocked ContainsKey and indexer
        /// reads can run while another thread writes under m_typeCacheLock.
        /// </summary>
        private class UDTTypesByName : ConcurrentDictionary<string,UDTNamedType>{}
        private class UDTTypeNamesByTOID : ConcurrentDictionary<string, UDTSQLName>{}

        /// <summary>
        /// In this class the name appears only in trace messages, to tell cache instances apart.
        /// </summary>
        protected string m_cacheName;
        /// <summary>
        /// This one lock guards the check-then-write steps of both dictionaries, so a TOID lookup
        /// that misses also makes type lookups wait.
        /// </summary>
        private object m_typeCacheLock = new object() ;
        /// <summary>
        /// One command serves every metadata load of this cache; because its Connection changes per
        /// call, GetMetaData locks on the command object itself.
        /// </summary>
        private OracleCommand m_getTypeCmd;
        private UDTTypesByName m_UDTTypeCache;
        private UDTTypeNamesByTOID m_UDTToidCache;

        internal UDTTypeCache( string cacheName)
        {
            m_getTypeCmd = UDTNamedType.CreateGetUDTTypeCmd();
            m_cacheName = cacheName;
            m_UDTTypeCache = new UDTTypesByName();
            m_UDTToidCache = new UDTTypeNamesByTOID();
        }

        /// <summary>
        /// Points the shared command at conn, lets udtType fill its own metadata through it, then
        /// resets the command in finally so a failed load still leaves it reset for the next
        /// caller; exceptions propagate.
        /// </summary>
        internal void GetMetaData(OracleConnection conn, UDTNamedType udtType)
        {
            // GetUDTType calls this while holding m_typeCacheLock, so within this class the type
            // lock is always taken before the command lock, never the reverse.
            lock(m_getTypeCmd) {
                try {
                    m_getTypeCmd.Connection = conn;
                    udtType.GetNamedTypeMetaData(conn, m_getTypeCmd);
                }
                finally {
                    UDTNamedType.ResetGetTypeCommand(m_getTypeCmd);
                }
            }
        }
        
        /// <summary>
        /// Loads metadata into a fresh UDTObjectType, then returns what
        /// UDTObjectType.GetUDTNamedType gives back for it; that returned object, not necessarily
        /// newType, is what GetUDTType caches.
        /// </summary>
        private UDTNamedType CreateUDTType(OracleConnection conn, string schemaName, string typeName)
        {
            UDTObjectType newType = new UDTObjectType(schemaName, typeName);
            GetMetaData(conn, newType);
            return UDTObjectType.GetUDTNamedType(conn, newType, true);
        }

        /// <summary>
        /// Returns the instance callers should use from now on: the existing entry if it has
        /// metadata, otherwise udtType if it has metadata (it replaces the entry), otherwise the
        /// existing entry. Example: cache holds A without metadata; passing B with metadata stores
        /// and returns B; a later call with C lacking metadata returns B.
        /// </summary>
        internal UDTNamedType AddUDTType(UDTNamedType udtType)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write( OracleTraceLevel.Private,
                             OracleTraceTag.None | OracleTraceTag.UDT,
                             OracleTraceClassName.UDTTypeCache,
                             OracleTraceFuncName.AddUDTType,  
                             "{0} in {1} cache" , udtType.FullTypeName , m_cacheName ) ;
            }

            // Read once and used as the key for every lookup and write below.
            string fullName = udtType.FullTypeName;

            try
            {
                // This unlocked check lets a cached name skip the lock. The name is checked again
                // inside the lock because another thread may have added it between this check and
                // taking the lock.
                if (!m_UDTTypeCache.ContainsKey(fullName))
                {
                    lock (m_typeCacheLock)
                    {
                        if (!m_UDTTypeCache.ContainsKey(fullName))
                        {
                            // An absent name is stored as passed, even without metadata;
                            // GetUDTType loads the metadata later.
                            m_UDTTypeCache[fullName] = udtType;
                            if (ProviderConfig.m_bTraceLevelPrivate)
                            {
                                Trace.Write( OracleTraceLevel.Private,
                                             OracleTraceTag.UDT,
                                             OracleTraceClassName.UDTTypeCache,
                                             OracleTraceFuncName.AddUDTType,
                                             "Add {0} to {1} cache", 
                                             udtType.FullTypeName , 
                                             m_cacheName);
                            }
                            return udtType;
                        }
                        else //typeFullName exists in m_UDTTypeCache
                        {
                            // An existing complete entry wins even when udtType is also complete,
                            // so the passed instance is dropped and only the return value should
                            // be used.
                            if (m_UDTTypeCache[fullName].HasMetaData)
                            {
                                return m_UDTTypeCache[fullName];
                            }
                            else
                            {
                                if (udtType.HasMetaData)
                                {
                                    // Assigning through the indexer swaps the incomplete entry for the
                                    // complete one under the same name. Later lookups then see the
                                    // metadata without loading it again.
                                    m_UDTTypeCache[fullName] = udtType;
                                    if (ProviderConfig.m_bTraceLevelPrivate)
                                    {
                                        Trace.Write( OracleTraceLevel.Private,
                                                     OracleTraceTag.UDT,
                                                     OracleTraceClassName.UDTTypeCache,
                                                     OracleTraceFuncName.AddUDTType,
                                                     "Modified({0}) in {1} cache for complete meta data",
                                                     fullName,
                                                     m_cacheName);
                                    }
                                    return udtType;
                                }
                                else
                                {
                                    // Neither instance has metadata, so the first one registered
                                    // stays in the cache.
                                    return m_UDTTypeCache[fullName];
                                }
                            }
                        }
                    } //lock (m_typeCacheLock)
                }
                else // typeFullName exists in m_UDTTypeCache
                {
                    // Read without the lock; no code here removes entries, so once ContainsKey is
                    // true the indexer still finds a value, possibly a replacement.
                    if (m_UDTTypeCache[fullName].HasMetaData)
                    {
                        return m_UDTTypeCache[fullName];
                    }
                    else 
                    {
                        if (udtType.HasMetaData)
                        {
                            // The lock covers the write but HasMetaData is not checked again, so a
                            // complete entry stored meanwhile by another thread is overwritten by
                            // this one, which is also complete.
                            lock (m_typeCacheLock)
                            {
                                m_UDTTypeCache[fullName] = udtType;
                                if (ProviderConfig.m_bTraceLevelPrivate)
                                {
                                    Trace.Write( OracleTraceLevel.Private,
                                                 OracleTraceTag.UDT,
                                                 OracleTraceClassName.UDTTypeCache,
                                                 OracleTraceFuncName.AddUDTType,
                                                 "Modified({0}) in {1} cache for complete meta data",
                                                 fullName,
                                                 m_cacheName);
                                }
                            }
                            return udtType;
                        }
                        else
                        {
                            return m_UDTTypeCache[fullName];
                        }
                    }
                }
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write( OracleTraceLevel.Private, 
                                 OracleTraceTag.UDT | OracleTraceTag.WSVFuncEnd,
                                 OracleTraceClassName.UDTTypeCache,
                                 OracleTraceFuncName.AddUDTType,
                                 "{0} in {1} cache" , udtType.FullTypeName , m_cacheName);
                }
            }
        }

        /// <summary>
        /// Resolves a TOID to its SQL name, querying the database only when the TOID string is not
        /// yet cached; the result is stored as returned, so later calls for the same TOID skip the
        /// query.
        /// </summary>
        internal UDTSQLName GetUDTSQLName(OracleConnection conn, byte[] toid)
        {
            UDTSQLName udtSQLName = null;
            
            // Done before the try, so if conversion throws, neither trace message is written.
            string toidString = UDTNamedType.ConvertTOIDToString(toid);

            try
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write( OracleTraceLevel.Private,
                                 OracleTraceTag.None | OracleTraceTag.UDT,
                                 OracleTraceClassName.UDTTypeCache,
                                 OracleTraceFuncName.GetUDTSQLName,
                                 "{0} TOID in {1} cache",toidString,  m_cacheName) ;
                }

                if (!m_UDTToidCache.ContainsKey(toidString))
                {
                    lock (m_typeCacheLock)
                    {
                        // Checked again under the lock so two threads that both missed do not both
                        // query the database for the same TOID.
                        if (!m_UDTToidCache.ContainsKey(toidString))
                        {
                            if (ProviderConfig.m_bTraceLevelPrivate)
                            {
                                Trace.Write( OracleTraceLevel.Private,
                                             OracleTraceTag.UDT,
                                             OracleTraceClassName.UDTTypeCache,
                                             OracleTraceFuncName.GetUDTSQLName,
                                             "Get UDTSQLName from database based on {0} TOID", 
                                             toidString);
                            }

                            // The query runs while holding m_typeCacheLock, so misses on either
                            // map wait until it returns.
                            udtSQLName = UDTObjectType.GetSQLNameFromTOID(conn, toid);                          
                            m_UDTToidCache[toidString] = udtSQLName;
                        }
                        else 
                        {
                            udtSQLName = m_UDTToidCache[toidString];
                        }
                    }
                }
                else
                {
                    udtSQLName = m_UDTToidCache[toidString];
                }

                return udtSQLName;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write( OracleTraceLevel.Private, 
                                 OracleTraceTag.UDT | OracleTraceTag.WSVFuncEnd,
                                 OracleTraceClassName.UDTTypeCache,
                                 OracleTraceFuncName.GetUDTSQLName,
                                 "{0} TOID in {1} cache" , toidString , m_cacheName);
                }
            }
        }

        /// <summary>
        /// Always hands back an entry whose metadata load has been attempted: a missing name is
        /// created and loaded, and a cached entry without metadata is loaded in place.
        /// </summary>
        internal UDTNamedType GetUDTType(OracleConnection conn, string schemaName, string typeName)
        {
            UDTNamedType udtType = null;
            // The same dictionary serves AddUDTType, which keys by udtType.FullTypeName, so both
            // methods share an entry only when these two names match.
            string fullName = UDTSQLName.GetFullTypeName(schemaName, typeName);

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write( OracleTraceLevel.Private,
                             OracleTraceTag.None | OracleTraceTag.UDT,
                             OracleTraceClassName.UDTTypeCache,
                             OracleTraceFuncName.GetUDTType, 
                             "{0} in {1} cache",fullName, m_cacheName);
            }

            try
            {
                if (!m_UDTTypeCache.ContainsKey(fullName))
                {
                    lock (m_typeCacheLock)
                    {
                        if (!m_UDTTypeCache.ContainsKey(fullName))
                        {
                            if (ProviderConfig.m_bTraceLevelPrivate)
                            {
                                Trace.Write( OracleTraceLevel.Private,
                                             OracleTraceTag.UDT,
                                             OracleTraceClassName.UDTTypeCache,
                                             OracleTraceFuncName.GetUDTType, 
                                             "Created {0} in UDTTypeCache.GetUDTType() in {1} cache", 
                                             fullName, m_cacheName);
                            }
                            // Creation runs under the lock; if it throws, nothing is stored and
                            // the next call tries again.
                            udtType = CreateUDTType(conn, schemaName, typeName);
                            m_UDTTypeCache[fullName] = udtType;
                        }
                        else 
                        {
                            udtType = m_UDTTypeCache[fullName];
                            // An entry added through AddUDTType without metadata gets it here; the
                            // cached object is filled in place, not replaced.
                            if(!udtType.HasMetaData)
                            {
                                if (ProviderConfig.m_bTraceLevelPrivate)
                                {
                                    Trace.Write( OracleTraceLevel.Private,
                                                 OracleTraceTag.UDT,
                                                 OracleTraceClassName.UDTTypeCache,
                                                 OracleTraceFuncName.GetUDTType, 
                                                 "GetMetaData: {0} in UDTTypeCache.GetUDTType() in {1} cache", 
                                                 fullName, m_cacheName);
                                }
                                GetMetaData(conn, udtType);
                            }                            
                        }
                    }
                }
                else
                {
                    udtType = m_UDTTypeCache[fullName];
                    if(!udtType.HasMetaData)
                    {
                        // The need for metadata is not checked again after taking the lock, so two
                        // threads that both saw it missing each call GetMetaData, one after the
                        // other.
                        lock (m_typeCacheLock)
                        {
                            if (ProviderConfig.m_bTraceLevelPrivate)
                            {
                                Trace.Write( OracleTraceLevel.Private,
                                             OracleTraceTag.UDT,
                                             OracleTraceClassName.UDTTypeCache,
                                             OracleTraceFuncName.GetUDTType, 
                                             "GetMetaData: {0} in UDTTypeCache.GetUDTType() in {1} cache", 
                                             fullName, m_cacheName);
                            }
                            GetMetaData(conn, udtType);
                        }
                    }         
                }

                // On a miss this is the object CreateUDTType returned; otherwise it is the cached
                // entry read above.
                return udtType;
            }
            finally
            {
                if (ProviderConfig.m_bTraceLevelPrivate)
                {
                    Trace.Write( OracleTraceLevel.Private, 
                                 OracleTraceTag.UDT | OracleTraceTag.WSVFuncEnd,
                                 OracleTraceClassName.UDTTypeCache,
                                 OracleTraceFuncName.GetUDTType,
                                 "{0} in {1} cache" , fullName, m_cacheName);
                }
            }
        }
    }
}
