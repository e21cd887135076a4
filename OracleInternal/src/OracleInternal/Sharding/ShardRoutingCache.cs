/*
 * Keeps a client-side routing table that maps sharding and super sharding keys to chunks, and
 * chunks to the database instances that serve them. OnConnectionCreation fills the table once for
 * each new instance: FetchShardingMetadata reads the key types and columns, and
 * BuildTopologyForInstance turns each local chunk row into a RoutingKey through MakeRoutingKey and
 * stores it with Update, Put and AddToInstanceRelatedCaches. The On* event handlers edit the same
 * maps in place under the write lock, while GetAllPriorityInstances and GetAllInstances answer
 * routing lookups under the read lock through shardingRangeMap. Four dictionaries are kept in
 * step: two global ones indexed by RoutingKey and Chunk, and two per-instance ones indexed by
 * (instance, chunk name). A handler that finds the maps out of step with an event removes the
 * instance from m_instances, so the next connection to that instance loads its topology again.
 */
using System.Collections;
using System;
using OracleInternal.ConnectionPool;
using OracleInternal.Service;
using OracleInternal.ServiceObjects;
using Oracle.ManagedDataAccess.Client;
using System.Collections.Generic;
using OracleInternal.Common;
using System.Data;
using System.Threading;

namespace OracleInternal.Sharding
{
    /// <summary>
    /// One instance holds all routing state. Every method that reads or changes the maps takes
    /// rwLock itself, except the private helpers, ClearCache and TraceTopologyForChunk, which rely
    /// on their callers already holding it.
    /// </summary>
    internal class ShardRoutingCache
    {
        /// <summary>
        /// Holds the sharding type, the super sharding type and the key column metadata that every
        /// decode and validity check reads. FetchShardingMetadata replaces it only while its
        /// ShardingType is NONE, and ClearCache resets it so that it is fetched again.
        /// </summary>
        private ShardingMetadata shardingMetadata;
        /// <summary>
        /// The structure that answers key lookups in GetChunks. Put, Remove and Replace keep it in
        /// step with keysToChunks, so a routing key is present in both or in neither.
        /// </summary>
        private ShardingRangeMap shardingRangeMap;
        /// <summary>
        /// Maps each routing key to exactly one chunk. Put uses Dictionary.Add, which throws
        /// ArgumentException on a duplicate key, so callers check with Get (as Update does) or
        /// remove the chunk first (as OnDropChunkValues does).
        /// </summary>
        private Dictionary<RoutingKey, Chunk> keysToChunks = null;
        /// <summary>
        /// Reverse index of keysToChunks. Remove reads it to find every routing key of a chunk
        /// before taking all of them out of the maps.
        /// </summary>
        private Dictionary<Chunk, HashSet<RoutingKey>> chunksToKeys = null;
        /// <summary>
        /// Per-instance index from (instance, chunk.Name) to the routing keys that instance serves
        /// for that chunk. GetRoutingKeysForVersionedChunk and OnDropChunkValues read it. Its sets
        /// are separate objects from the sets in chunksToKeys.
        /// </summary>
        private Dictionary<Tuple<string, String>, HashSet<RoutingKey>> instsAndChunkNamesToKeys = null;
        /// <summary>
        /// Per-instance index from (instance, chunk.AbsoluteName) to chunks, read by
        /// GetMatchingChunk. The event handlers look it up with the uppercased event chunk name, so
        /// an entry is found only when AbsoluteName matches that form.
        /// </summary>
        private Dictionary<Tuple<string, String>, HashSet<Chunk>> instsAndChunkAbsNamesToChunks = null;
        /// <summary>
        /// Instances whose topology has been loaded. OnConnectionCreation adds to it, and many
        /// handlers remove from it when an event cannot be matched, which makes the next connection
        /// reload that instance. Contains and Remove on this list are linear scans.
        /// </summary>
        private List<String> m_instances;
        /// <summary>
        /// Lookups take the read lock. Event handlers take the write lock. OnConnectionCreation
        /// takes the upgradeable read lock and upgrades only when an instance is unknown. Every
        /// acquisition is a TryEnter with rwLockTimeout, and on timeout the caller skips its work.
        /// </summary>
        private ReaderWriterLockSlim rwLock = null;

        // Connection request timeout
        private const int rwLockTimeout = 120000;

        /// <summary>
        /// Starts with empty maps. No topology exists until the first OnConnectionCreation call
        /// loads one.
        /// </summary>
        internal ShardRoutingCache()
        {
            shardingMetadata = new ShardingMetadata();
            // The range map receives a back reference to this cache at construction.
            shardingRangeMap = new ShardingRangeMap(this);
            keysToChunks = new Dictionary<RoutingKey, Chunk>();
            chunksToKeys = new Dictionary<Chunk, HashSet<RoutingKey>>();
            instsAndChunkNamesToKeys = new Dictionary<Tuple<string, String>, HashSet<RoutingKey>>();
            instsAndChunkAbsNamesToChunks = new Dictionary<Tuple<string, String>, HashSet<Chunk>>();
            m_instances = new List<String>();
            rwLock = new ReaderWriterLockSlim();
        }

        /*
         * Will be called before a connection is returned from
         * the pool or a new database connection is created.
         */
        internal void OnConnectionCreation(OracleConnectionImpl connImpl)
        {
            // Convert OracleConnectionImpl to OracleConnection for
            // internal use.
            OracleConnection connection = new OracleConnection();
            // Wraps the pooled implementation object in a temporary OracleConnection, so that the
            // OracleCommand-based queries in FetchShardingMetadata and FetchInstanceChunksMetadata
            // can run on a connection that has no public wrapper yet.
            connection.m_oracleConnectionImpl = connImpl;
            // The implementation's weak reference is pointed at the temporary wrapper for the
            // duration of the topology load.
            connection.m_oracleConnectionImpl.m_connWeakReference = new WeakReference(connection);
            // The state is forced to Open so that commands created on the wrapper accept it as a
            // live connection.
            connection.m_connectionState = ConnectionState.Open;

            // Uses the server version already cached on m_pm when it exists, and otherwise asks
            // the implementation. ServerVersion is parsed later to choose the SQL text and the
            // super key handling.
            if (connImpl.m_pm.m_serverVersion != null)
            {
                connection.m_serverVersion = connImpl.m_pm.m_serverVersion;
            }
            else
            {
                connection.m_serverVersion = connImpl.GetServerVersion();
            }

            // The finally block runs even when the topology load throws, so the wrapper is always
            // detached.
            try
            {
                OnConnectionCreation(connection);
            }
            finally
            {
                // Detaches the implementation and marks the wrapper Closed before Dispose. Dispose
                // then runs on a wrapper that no longer points at the pooled connection, and that
                // connection stays with the caller.
                connection.m_oracleConnectionImpl = null;
                connection.m_connectionState = ConnectionState.Closed;
                connection.m_serverVersion = null;
                connection.Dispose();
            }
        }

        /// <summary>
        /// Loads the topology for the instance behind conn, at most once per instance name, using a
        /// double-checked pattern. The first check runs under the upgradeable read lock, and the
        /// load and second check run under the write lock. If either lock times out after
        /// rwLockTimeout milliseconds (120 seconds), nothing is loaded, and a later connection to
        /// the same instance tries again.
        /// </summary>
        internal void OnConnectionCreation(OracleConnection conn)
        {
            // Entry and exit traces are written only when private-level tracing is on. The same
            // guard appears in every handler below.
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnConnectionCreation);
            }

            // Build topology only once per new database instance.
            if (rwLock.TryEnterUpgradeableReadLock(rwLockTimeout))
            {
                try
                {
                    // Only one thread at a time can hold the upgradeable read lock, so concurrent
                    // connection creations queue here while plain readers continue to route.
                    if (!m_instances.Contains(conn.InstanceName))
                    {
                        if (rwLock.TryEnterWriteLock(rwLockTimeout))
                        {
                            try
                            {
                                // Repeats the membership check now that the write lock is held,
                                // before any query is run.
                                if (!m_instances.Contains(conn.InstanceName))
                                {
                                    // Connection pool guarantees service name to be in the expected format.
                                    String[] parts = conn.ServiceName.Split('%');
                                    // Takes the part after a single '%' as the service name. For
                                    // "a%b", parts has 2 elements and the result is "b". For
                                    // "svc", the result is "svc". For "a%b%c", parts has 3
                                    // elements and the result is "a".
                                    String coreServiceName = (parts.Length == 2) ? parts[1] : parts[0];
                                    // Returns at once when metadata is already loaded, so only the
                                    // first instance (or the first after ClearCache) runs the
                                    // metadata queries.
                                    FetchShardingMetadata(conn, coreServiceName);
                                    // A false result comes from any exception during the build,
                                    // including a chunk that Update cannot store. The retry first
                                    // wipes every instance's data with ClearCache and then fetches
                                    // metadata again, because ClearCache also resets
                                    // shardingMetadata.
                                    if (!BuildTopologyForInstance(conn, coreServiceName))
                                    {
                                        // Reset the cache and attempt to rebuild it. 
                                        // This could happen if one of the connections in the pool
                                        // is from another shardspace.
                                        ClearCache();
                                        // The result of the second build is not checked.
                                        FetchShardingMetadata(conn, coreServiceName);
                                        BuildTopologyForInstance(conn, coreServiceName);
                                    }
                                    // Recording the instance makes later connections to it skip
                                    // the load. This happens whether the build or its retry
                                    // succeeded or not.
                                    m_instances.Add(conn.InstanceName);
                                }
                            }
                            finally
                            {
                                rwLock.ExitWriteLock();
                            }
                        }
                    }
                }
                finally
                {
                    // Runs after the inner write lock, if any, has been released, which is the
                    // order ReaderWriterLockSlim requires when leaving an upgraded lock.
                    rwLock.ExitUpgradeableReadLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnConnectionCreation);
            }
        }

        /*
         * The variant with no instance name is needed because the receiver of
         * our event might not have an instance name defined. Event Source
         * is an IP address in such a case.
         */
        internal void OnErrorInvalidateChunk(String instanceName, String chunkName)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnErrorInvalidateChunk);
            }

            // Removes a chunk from every instance that serves it, and drops those instances from
            // m_instances so their topology is loaded again on the next connection. An early
            // return inside the try still reaches the finally block, so the lock is released.
            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    if (String.IsNullOrEmpty(chunkName))
                    {
                        return;
                    }
                    // A null instanceName makes GetMatchingChunk search every instance's entries
                    // for the uppercased name. When several chunks match, the one returned is
                    // whichever the HashSet enumerates first.
                    Chunk chunk = GetMatchingChunk(instanceName, chunkName.ToUpper());
                    if (chunk == null)
                    {
                        return;
                    }
                    // Iterates over a copy because RemoveInstance changes the chunk's AllInstances
                    // set.
                    foreach (string inst in new List<String>(chunk.AllInstances)) // to avoid concurrent modification
                    {
                        chunk.RemoveInstance(inst);
                        // Clears both per-instance entries of this instance, keyed by chunk.Name
                        // and by chunk.AbsoluteName, before the global maps are touched.
                        RemoveFromInstanceRelatedCaches(inst, chunk);
                        m_instances.Remove(inst);
                    }

                    // Remove the chunk from the cache only after all its instances
                    // have been deleted because the instance related caches are
                    // accessed using Chunk objects as the key. If the chunk gets
                    // removed from the cache at the beginning there is no way of
                    // obtaining the Chunk object to use with other caches.
                    Remove(chunk);
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnErrorInvalidateChunk);
            }
        }

        // Use this variant when inner pool is already available to avoid
        // looping back to the pool across the boundaries.
        internal void OnErrorInvalidateChunkForInstance(String instanceName, String chunkName)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnErrorInvalidateChunkForInstance);
            }

            // Detaches one instance from a chunk. The chunk leaves the routing maps only when no
            // instance serves it any more, and m_instances is left as it is, unlike
            // OnErrorInvalidateChunk.
            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    if (String.IsNullOrEmpty(chunkName))
                    {
                        return;
                    }
                    // A null instanceName will return all chunks with the given name
                    Chunk chunk = GetMatchingChunk(instanceName, chunkName.ToUpper());
                    if (chunk == null)
                    {
                        return;
                    }
                    // Stops when the matched chunk is not served by this instance, so nothing is
                    // changed.
                    if (!chunk.HasInstance(instanceName))
                    {
                        return;
                    }
                    chunk.RemoveInstance(instanceName);
                    RemoveFromInstanceRelatedCaches(instanceName, chunk);
                    // Other instances still serving the chunk keep routing to it through its
                    // existing keys.
                    if (chunk.AllInstances.Count == 0)
                    {
                        Remove(chunk);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnErrorInvalidateChunkForInstance);
            }
        }

        /*
         * Reaction to a CHUNK_ADD event.
         */
        internal void OnAddChunk(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnAddChunk);
            }

            // Handles an added chunk for LIST and RANGE sharding. Events for an instance whose
            // topology has not been loaded are ignored, because that instance will be loaded in
            // full on its next connection.
            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    // HASH and other sharding types ignore this event.
                    if (ShardingType.LIST != shardingMetadata.ShardingType &&
                        ShardingType.RANGE != shardingMetadata.ShardingType)
                    {
                        return;
                    }

                    // recover from previous error
                    if (!m_instances.Contains(chunkEventArgs.Instance))
                    {
                        return;
                    }

                    // Decodes the event's base64 key values at sharding level, so the key has no
                    // super sharding keys. A decode failure gives null, and then Update returns
                    // null and nothing is added.
                    RoutingKey key = DecodeUserShardingKeys(chunkEventArgs.ShardingKeys);
                    // Returns the chunk already stored under this key, or creates one with this
                    // name and puts it into the global maps.
                    Chunk chunk = Update(key, chunkEventArgs.Chunk.ToUpper());
                    if (chunk != null)
                    {
                        // The instance joins with the priority from the event and status Up, and
                        // then gets its per-instance entries.
                        chunk.AddInstance(chunkEventArgs.Instance,
                            chunkEventArgs.Priority, ChunkStatus.Up);
                        AddToInstanceRelatedCaches(chunkEventArgs.Instance, chunk,
                            key);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnAddChunk);
            }
        }

        /*
         * Reaction to a CHUNK_ADD_VALUES event.
         */
        internal void OnAddChunkValues(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnAddChunkValues);
            }

            // Extends a LIST chunk with more values. The instance's old key is replaced by one
            // that holds the old values followed by the new ones, and the chunk is stored again
            // under the combined key.
            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    // OnAddChunkValues is valid only for LIST sharding 
                    // method. 
                    if (ShardingType.LIST != shardingMetadata.ShardingType)
                    {
                        // Only LIST sharding has value sets that can grow, so every other type
                        // returns here.
                        return;
                    }

                    // A chunk that cannot be found means the maps and the server disagree. The
                    // instance is unmarked so that its next connection reloads it.
                    Chunk chunk = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                    if (chunk == null)
                    {
                        // recover from previous error
                        m_instances.Remove(chunkEventArgs.Instance);
                        return;
                    }

                    // Priority and status are read before RemoveInstance discards them, so the
                    // rebuilt chunk keeps both.
                    int priority = chunk.GetInstancePriority(chunkEventArgs.Instance);
                    ChunkStatus status = chunk.GetInstanceStatus(chunkEventArgs.Instance);

                    // Any one key of the chunk for this instance is taken. Its super sharding keys
                    // are carried over unchanged.
                    RoutingKey oldKey = GetRoutingKeysForVersionedChunk(
                        chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());

                    RoutingKey eventKey = DecodeUserShardingKeys(chunkEventArgs.ShardingKeys);
                    // Joins the first element of each old pair and then each event pair. For
                    // example, old values {A, B} and event values {C} give the list {A, B, C}.
                    List<OracleShardingKeyImpl> newKeyList = new List<OracleShardingKeyImpl>(
                        oldKey.ShardingKeys.Keys.Count + eventKey.ShardingKeys.Keys.Count);
                    foreach (Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl> keyPair in oldKey.ShardingKeys.Keys)
                    {
                        newKeyList.Add(keyPair.Item1);
                    }
                    foreach (Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl> keyPair in eventKey.ShardingKeys.Keys)
                    {
                        newKeyList.Add(keyPair.Item1);
                    }
                    ListShardingKeys newShardingKeys = new ListShardingKeys(newKeyList);
                    RoutingKey newKey = new RoutingKey(newShardingKeys, oldKey.SuperShardingKeys);
                    // Detaches the instance and removes the chunk from the global maps once it has
                    // no instances left, so the old key no longer routes to it.
                    chunk.RemoveInstance(chunkEventArgs.Instance);
                    RemoveFromInstanceRelatedCaches(chunkEventArgs.Instance, chunk);
                    if (chunk.AllInstances.Count == 0)
                    {
                        Remove(chunk);
                    }

                    // The combined key differs from the old one, so Update normally creates a new
                    // Chunk object under the same name. That object then receives the saved
                    // priority and status.
                    Chunk newChunk = Update(newKey, chunkEventArgs.Chunk.ToUpper());
                    if (newChunk != null)
                    {
                        newChunk.AddInstance(chunkEventArgs.Instance,
                            priority, status);
                        AddToInstanceRelatedCaches(chunkEventArgs.Instance, 
                            newChunk, newKey);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnAddChunkValues);
            }
        }

        /*
         * Reaction to a CHUNK_DROP event.
         */
        internal void OnDropChunk(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnDropChunk);
            }

            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    // CHUNK_DROP is acted on only for LIST and RANGE sharding.
                    if (ShardingType.LIST != shardingMetadata.ShardingType &&
                        ShardingType.RANGE != shardingMetadata.ShardingType)
                    {
                        return;
                    }

                    // If no chunk matches, nothing changes.
                    Chunk chunk = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                    if (chunk != null)
                    {
                        // Remove takes every routing key of the chunk out of the global maps, even
                        // when other instances still serve it. Only this instance's per-instance
                        // entries are cleared afterwards.
                        Remove(chunk);
                        chunk.RemoveInstance(chunkEventArgs.Instance);
                        RemoveFromInstanceRelatedCaches(chunkEventArgs.Instance, 
                            chunk);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnDropChunk);
            }
        }

        /*
         * Reaction to a CHUNK_DROP_VALUES event.
         */
        internal void OnDropChunkValues(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnDropChunkValues);
            }

            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    // OnDropChunkValues is valid only for LIST sharding 
                    // method. 
                    if (ShardingType.LIST != shardingMetadata.ShardingType)
                    {
                        return;
                    }

                    // Removes the event's values from the chunk's key set for this instance and
                    // stores the chunk again under the keys that remain.
                    RoutingKey eventKey = DecodeUserShardingKeys(chunkEventArgs.ShardingKeys);
                    Tuple<string, string> nameKey = new Tuple<string, string>(
                            chunkEventArgs.Instance,
                            chunkEventArgs.Chunk.ToUpper());
                    // A missing (instance, chunk name) entry raises KeyNotFoundException from the
                    // indexer. The catch below then unmarks the instance for a later reload.
                    try
                    {
                        HashSet<RoutingKey> keys = instsAndChunkNamesToKeys[nameKey];
                        // Takes out the stored key equal to the decoded event key. If none is
                        // equal, the set is unchanged.
                        keys.Remove(eventKey);
                        Chunk chunk = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                        // Every key of the chunk leaves the global maps first. Without this, the
                        // Put calls below would throw on keys that are already present.
                        Remove(chunk);
                        // The set read here belongs to instsAndChunkNamesToKeys, not chunksToKeys,
                        // so Remove has not emptied it.
                        foreach (RoutingKey key in keys)
                        {
                            Put(key, chunk);
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        m_instances.Remove(chunkEventArgs.Instance);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnDropChunkValues);
            }
        }

        /*
         * Reaction to a CHUNK_MERGE event.
         */
        internal void OnMergeChunk(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnMergeChunk);
            }

            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    // OnMerge chunk is valid for LIST and RANGE 
                    // sharding methods. 
                    if (ShardingType.LIST != shardingMetadata.ShardingType &&
                        ShardingType.RANGE != shardingMetadata.ShardingType)
                    {
                        return;
                    }
                    
                    // Both keys are read before any instance is detached, because detaching
                    // deletes the per-instance entries these lookups depend on.
                    RoutingKey from = GetRoutingKeysForVersionedChunk(
                        chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                    RoutingKey to = GetRoutingKeysForVersionedChunk(
                        chunkEventArgs.Instance, chunkEventArgs.ToChunk.ToUpper());
                    Chunk chunk1 = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                    Chunk chunk2 = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.ToChunk.ToUpper());
                    // When either chunk is missing, the one that was found is detached as the
                    // other handlers do, and the instance is unmarked so that its next connection
                    // reloads the whole topology.
                    if (chunk1 == null || chunk2 == null)
                    {
                        // recover from previous error
                        if (chunk1 != null)
                        {
                            chunk1.RemoveInstance(chunkEventArgs.Instance);
                            RemoveFromInstanceRelatedCaches(
                                chunkEventArgs.Instance, chunk1);
                            if (chunk1.AllInstances.Count == 0)
                            {
                                Remove(chunk1);
                            }
                        }
                        if (chunk2 != null)
                        {
                            chunk2.RemoveInstance(chunkEventArgs.Instance);
                            RemoveFromInstanceRelatedCaches(
                                chunkEventArgs.Instance, chunk2);
                            if (chunk2.AllInstances.Count == 0)
                            {
                                Remove(chunk2);
                            }
                        }
                        m_instances.Remove(chunkEventArgs.Instance);
                        return;
                    }

                    // The merged chunk takes the source chunk's priority for this instance, while
                    // its status is always set to Up.
                    int priority = chunk1.GetInstancePriority(chunkEventArgs.Instance);

                    RoutingKey newKey = null;
                    // For LIST sharding, the merged key holds the source values followed by the
                    // target values. For example, {A} and {B} give {A, B}, and the super keys come
                    // from the source key.
                    if (ShardingType.LIST == shardingMetadata.ShardingType)
                    {
                        List<OracleShardingKeyImpl> newKeyList = new List<OracleShardingKeyImpl>(
                            from.ShardingKeys.Keys.Count + to.ShardingKeys.Keys.Count);
                        foreach (Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl> keyPair in from.ShardingKeys.Keys)
                        {
                            newKeyList.Add(keyPair.Item1);
                        }
                        foreach (Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl> keyPair in to.ShardingKeys.Keys)
                        {
                            newKeyList.Add(keyPair.Item1);
                        }
                        ListShardingKeys newShardingKeys = new ListShardingKeys(newKeyList);
                        newKey = new RoutingKey(newShardingKeys, from.SuperShardingKeys);
                    }
                    else if (ShardingType.RANGE == shardingMetadata.ShardingType)
                    {
                        // For RANGE sharding, the merged range runs from the source's lower bound
                        // to the target's upper bound. For example, a source covering 10..20 and a
                        // target covering 20..30 give 10..30.
                        OracleShardingKeyImpl lowerLimit = from.ShardingKeys.Keys[0].Item1;
                        newKey = new RoutingKey(new RangeShardingKeys(
                            to.ShardingKeys.Keys[0].Item2, lowerLimit), from.SuperShardingKeys);
                    }
                    // Both old chunks lose this instance. Each leaves the global maps only when no
                    // other instance serves it.
                    chunk1.RemoveInstance(chunkEventArgs.Instance);
                    RemoveFromInstanceRelatedCaches(chunkEventArgs.Instance, chunk1);
                    chunk2.RemoveInstance(chunkEventArgs.Instance);
                    RemoveFromInstanceRelatedCaches(chunkEventArgs.Instance, chunk2);
                    if (chunk1.AllInstances.Count == 0)
                    {
                        Remove(chunk1);
                    }
                    if (chunk2.AllInstances.Count == 0)
                    {
                        Remove(chunk2);
                    }

                    // The merged chunk is stored under the target chunk's name.
                    Chunk newChunk = Update(newKey, chunkEventArgs.ToChunk.ToUpper());
                    if (newChunk != null)
                    {
                        newChunk.AddInstance(chunkEventArgs.Instance,
                            priority, ChunkStatus.Up);
                        AddToInstanceRelatedCaches(chunkEventArgs.Instance, 
                            newChunk, newKey);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnMergeChunk);
            }
        }

        /*
         * Reaction to a INVALIDATE_CHUNK event.
         */
        internal void OnInvalidateChunk(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnInvalidateChunk);
            }

            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    if (ShardingType.LIST != shardingMetadata.ShardingType &&
                            ShardingType.RANGE != shardingMetadata.ShardingType)
                    {
                        return;
                    }

                    // Writes the event details to the trace without checking the trace flag first,
                    // unlike the other handlers.
                    Trace.Write(OracleTraceLevel.Private,
                        OracleTraceTag.Sharding,
                        OracleTraceClassName.ShardRoutingCache,
                        OracleTraceFuncName.OnInvalidateChunk,
                        String.Format(
                            "Event Status = {0}, Event Chunk = {1}, Event Instance = {2}",
                             chunkEventArgs.Status, chunkEventArgs.Chunk, chunkEventArgs.Instance));

                    // A matched chunk loses all its routing keys and this instance's entries, as
                    // in OnDropChunk.
                    Chunk chunk = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                    if (chunk != null)
                    {
                        Remove(chunk);
                        chunk.RemoveInstance(chunkEventArgs.Instance);
                        RemoveFromInstanceRelatedCaches(chunkEventArgs.Instance, chunk);
                    }
                    // The instance is unmarked whether or not a chunk matched, so its next
                    // connection reloads its whole topology.
                    m_instances.Remove(chunkEventArgs.Instance);
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnInvalidateChunk);
            }
        }

        /*
         * Reaction to a CHUNK_MIGRATE event.
         */
        internal void OnMigrateChunk(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnMigrateChunk);
            }

            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    // Handles both phases of a chunk move. Migrate marks the source instance's
                    // copy ReadOnly. Up attaches the target instance to the chunk that already
                    // exists. Any other status is ignored.
                    if (String.IsNullOrEmpty(chunkEventArgs.Chunk))
                    {
                        return;
                    }

                    // OnMigrateChunk is valid only when state is MIGRATE or UP 
                    if (OracleChunkEventStatus.Migrate != chunkEventArgs.Status &&
                        OracleChunkEventStatus.Up != chunkEventArgs.Status)
                    {
                        return;
                    }

                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private,
                                           OracleTraceTag.Sharding,
                                           OracleTraceClassName.ShardRoutingCache,
                                           OracleTraceFuncName.OnMigrateChunk,
                                           String.Format(
                                           "Event Status = {0}, Chunk = {1}, Instance = {2}",
                                            chunkEventArgs.Status, chunkEventArgs.Chunk, chunkEventArgs.Instance));
                    }

                    // recover from previous error
                    if (!m_instances.Contains(chunkEventArgs.Instance))
                    {
                        // Events for an instance that has not been loaded are ignored. Its full
                        // load on the next connection will include the chunk.
                        return;
                    }

                    if (OracleChunkEventStatus.Migrate == chunkEventArgs.Status)
                    {
                        // Set the status of (instance, chunk) to READ_ONLY
                        Chunk chunk = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                        // Without a matching chunk served by this instance, the status is left
                        // unchanged.
                        if (chunk == null)
                        {
                            return;
                        }
                        if (!chunk.HasInstance(chunkEventArgs.Instance))
                        {
                            return;
                        }
                        // Once the status is ReadOnly, GetAllPriorityInstances lists this instance
                        // as excluded unless the caller accepts read-only chunks.
                        chunk.SetInstanceStatus(
                            chunkEventArgs.Instance,
                            ChunkStatus.ReadOnly);
                    }
                    else if (OracleChunkEventStatus.Up == chunkEventArgs.Status)
                    {
                        
                        // Get the RoutingKey corresponding to the (Instance, Chunk)
                        RoutingKey key = GetRoutingKeysForVersionedChunk(
                            null, chunkEventArgs.Chunk.ToUpper());
                        // The key is looked up across all instances (null instance name), because
                        // the target instance has no per-instance entries for the chunk yet. When
                        // no instance has one, the target instance is unmarked for a reload.
                        if (key == null)
                        {
                            // recover from previous error
                            m_instances.Remove(chunkEventArgs.Instance);
                            return;
                        }

                        // Move (instance, Chunk) to the map for (key, Chunk)
                        // If a Partitionset split happens soon after this, there may be no map.
                        Chunk chunk = Get(key);
                        // A key that no longer maps to a chunk leaves the event without effect.
                        if (chunk == null)
                        {
                            return;
                        }
                        // The target joins the existing chunk with the event priority and status
                        // Up. The source instance is not detached here, and OnRemoveChunk handles
                        // that.
                        chunk.AddInstance(chunkEventArgs.Instance, 
                            chunkEventArgs.Priority, ChunkStatus.Up);
                        AddToInstanceRelatedCaches(chunkEventArgs.Instance, chunk, key);    
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnMigrateChunk);
            }
        }

        /*
         * Reaction to a CHUNK_REMOVE event.
         */
        internal void OnRemoveChunk(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnRemoveChunk);
            }

            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    if (String.IsNullOrEmpty(chunkEventArgs.Chunk))
                    {
                        return;
                    }
                    // Only a Down status detaches anything. Other statuses return at once.
                    if (OracleChunkEventStatus.Down != chunkEventArgs.Status)
                    {
                        return;
                    }
                    // If the chunk is missing or not served by this instance, nothing changes.
                    Chunk chunk = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                    if (chunk == null)
                    {
                        return;
                    }
                    if (!chunk.HasInstance(chunkEventArgs.Instance))
                    {
                        return;
                    }
                    // Detaches the instance. The chunk leaves the global maps only when its last
                    // instance is gone.
                    chunk.RemoveInstance(chunkEventArgs.Instance);
                    RemoveFromInstanceRelatedCaches(chunkEventArgs.Instance, chunk);
                    if (chunk.AllInstances.Count == 0)
                    {
                        Remove(chunk);
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnRemoveChunk);
            }
        }

        /*
         * Reaction to a CHUNK_SPLIT event.
         */
        internal void OnSplitChunk(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnSplitChunk);
            }

            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    if (String.IsNullOrEmpty(chunkEventArgs.Chunk))
                    {
                        return;
                    }
                    
                    // A missing chunk unmarks the instance so that it is reloaded.
                    Chunk oldChunk = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                    if (oldChunk == null)
                    {
                        // recover from previous error
                        m_instances.Remove(chunkEventArgs.Instance);
                        return;
                    }
                    // Only a Split status for an instance that serves the chunk changes the maps.
                    // Other cases go straight to Cleanup.
                    if (OracleChunkEventStatus.Split == chunkEventArgs.Status && oldChunk.HasInstance(chunkEventArgs.Instance))
                    {
                        // key1 becomes the half that keeps the old chunk name, and key2 becomes
                        // the half named by the event's NewChunk.
                        RoutingKey key1 = null;
                        RoutingKey key2 = null;

                        // Find out the RoutingKey corresponding to the chunk that has
                        // been split.
                        // There has to be atleast one key for the chunk
                        RoutingKey key = GetRoutingKeysForVersionedChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());

                        // The saved priority and status are given to both halves.
                        int priority = oldChunk.GetInstancePriority(chunkEventArgs.Instance);
                        ChunkStatus status = oldChunk.GetInstanceStatus(chunkEventArgs.Instance);

                        // For HASH sharding, the event carries the hash value at which the bucket
                        // divides. It is turned into a key whose value and hash are both that
                        // number, and the old hash range is split there.
                        if (ShardingType.HASH == shardingMetadata.ShardingType)
                        {
                            // In HASH case, the same key is used for both the new chunks.
                            // But the event would tell us the exact hash value on the
                            // basis of which the original hash bucket was split. Split it
                            // using that hash value
                            OracleShardingKeyImpl oraKey = new OracleShardingKeyImpl();
                            oraKey.SetShardingKey(OracleDbType.Decimal, chunkEventArgs.Hash);
                            oraKey.ShardKeyOraHash = chunkEventArgs.Hash;
                            oraKey.Build();

                            List<ShardingKeys> newHashRangeKeys = ((HashRangeShardingKeys)key.ShardingKeys).Split(oraKey);
                            // If Split does not return exactly two ranges, the handler stops after
                            // Cleanup and the old chunk stays in place.
                            if (newHashRangeKeys.Count != 2)
                            {
                                Cleanup();
                                return;
                            }
                            // Both hash halves keep the old key's super sharding keys.
                            key1 = new RoutingKey(newHashRangeKeys[0], key.SuperShardingKeys);
                            key2 = new RoutingKey(newHashRangeKeys[1], key.SuperShardingKeys);
                        }
                        else if (ShardingType.RANGE == shardingMetadata.ShardingType)
                        {
                            // For RANGE sharding, the event's first split value is the boundary.
                            // For example, an old range 0..100 split at 50 gives 0..50 under the
                            // old name and 50..100 under the new name.
                            OracleShardingKeyImpl eventKey = DecodeUserShardingKeys(chunkEventArgs.SplitVals).ShardingKeys.Keys[0].Item1;
                            OracleShardingKeyImpl existingLowerLimit = key.ShardingKeys.Keys[0].Item1;
                            OracleShardingKeyImpl existingUpperLimit = key.ShardingKeys.Keys[0].Item2;
                            
                            // RangeShardingKeys takes the upper bound first and the lower bound
                            // second, as MakeRoutingKey builds it.
                            key1 = new RoutingKey(new RangeShardingKeys(eventKey,
                                existingLowerLimit), key.SuperShardingKeys);
                            key2 = new RoutingKey(new RangeShardingKeys(
                                existingUpperLimit, eventKey), key.SuperShardingKeys);
                        }
                        else if (ShardingType.LIST == shardingMetadata.ShardingType)
                        {
                            // For LIST sharding, the split values become key2, decoded at sharding
                            // level, so key2 carries no super sharding keys. key1 keeps the old
                            // values not found in key2. For example, old {A, B, C} and split
                            // values {C} give key1 {A, B} and key2 {C}.
                            key2 = DecodeUserShardingKeys(chunkEventArgs.SplitVals);
                            List<OracleShardingKeyImpl> existingKeys = new List<OracleShardingKeyImpl>();
                            foreach (Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl> keyPair in key.ShardingKeys.Keys)
                            {
                                OracleShardingKeyImpl existingKey = keyPair.Item1;
                                if (!key2.ShardingKeys.Contains(existingKey))
                                {
                                    existingKeys.Add(existingKey);
                                }
                            }
                            key1 = new RoutingKey(new ListShardingKeys(existingKeys), key.SuperShardingKeys);
                        }
                        else
                        {
                            // Any other sharding type leaves the old chunk untouched.
                            return;
                        }

                        // The old chunk is detached before the halves are stored, so that its
                        // per-instance entries, keyed by the same name as chunk1, do not collide
                        // with chunk1's new entries.
                        oldChunk.RemoveInstance(chunkEventArgs.Instance);
                        RemoveFromInstanceRelatedCaches(chunkEventArgs.Instance, oldChunk);
                        if (oldChunk.AllInstances.Count == 0)
                        {
                            Remove(oldChunk);
                        }

                        // The half under the old name gets a fresh chunk from Update unless key1
                        // is already stored.
                        Chunk chunk1 = Update(key1, chunkEventArgs.Chunk.ToUpper());
                        if (chunk1 != null)
                        {
                            chunk1.AddInstance(chunkEventArgs.Instance,
                                priority, status);
                            AddToInstanceRelatedCaches(chunkEventArgs.Instance, 
                                chunk1, key1);
                        }
                        // The second half is named from the event's NewChunk, which is uppercased
                        // the same way as the other names.
                        Chunk chunk2 = Update(key2, chunkEventArgs.NewChunk.ToUpper());
                        if (chunk2 != null)
                        {
                            chunk2.AddInstance(chunkEventArgs.Instance,
                                priority, status);
                            AddToInstanceRelatedCaches(chunkEventArgs.Instance,
                                chunk2, key2);
                        }
                    }
                    Cleanup();
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnSplitChunk);
            }
        }

        /*
         * Reaction to a PARTITIONSET_SPLIT event.
         */
        internal void OnSplitPartitionset(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnSplitPartitionset);
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Sharding,
                    OracleTraceClassName.ShardRoutingCache,
                    OracleTraceFuncName.OnSplitPartitionset,
                    String.Format(
                       "Event Status = {0}, Chunk = {1}, Instance = {2}",
                        chunkEventArgs.Status, chunkEventArgs.Chunk, chunkEventArgs.Instance));
            }

            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    if (String.IsNullOrEmpty(chunkEventArgs.Chunk))
                    {
                        return;
                    }
                    // A missing chunk is traced, and the instance is unmarked for a reload.
                    Chunk oldChunk = GetMatchingChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());
                    if (oldChunk == null)
                    {
                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                            Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.OnSplitPartitionset,
                                String.Format(
                                    "Could not find chunk {0}.",
                                    chunkEventArgs.Chunk));
                        }

                        // recover from previous error
                        m_instances.Remove(chunkEventArgs.Instance);
                        return;
                    }

                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private,
                            OracleTraceTag.Sharding,
                            OracleTraceClassName.ShardRoutingCache,
                            OracleTraceFuncName.OnSplitPartitionset,
                            String.Format(
                                "Found chunk {0}.",
                            oldChunk.ToString()));
                    }

                    // Only a Pset_Split status for an instance that serves the chunk changes
                    // anything.
                    if (OracleChunkEventStatus.Pset_Split == chunkEventArgs.Status && oldChunk.HasInstance(chunkEventArgs.Instance))
                    {
                        RoutingKey newKey1 = null;
                        RoutingKey newKey2 = null;

                        // Find out the RoutingKey corresponding to the chunk that has
                        // been split.
                        // There has to be atleast one key for the chunk
                        RoutingKey oldKey = GetRoutingKeysForVersionedChunk(chunkEventArgs.Instance, chunkEventArgs.Chunk.ToUpper());

                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                            Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.OnSplitPartitionset,
                                String.Format(
                                    "Found key {0}.",
                                    oldKey != null ? oldKey.ToString() : "NULL"));
                        }

                        // For RANGE super sharding, the event's values are decoded as a super key
                        // pair, and the sharding keys are copied from the old key. With old bounds
                        // (L, R) and event bounds (E1, E2): if E1 equals L, the halves are (L, E2)
                        // and (E2, R); otherwise they are (E1, E2) and (L, E1). For example, old
                        // 0..100 with event 0..40 gives 0..40 and 40..100, while event 60..100
                        // gives 60..100 and 0..60.
                        if (ShardingType.RANGE == shardingMetadata.SuperShardingType)
                        {
                            RoutingKey newKey = DecodeUserShardingKeys(chunkEventArgs.ShardingKeys, true, oldKey.ShardingKeys);

                            if (ProviderConfig.m_bTraceLevelPrivate)
                            {
                                Trace.Write(OracleTraceLevel.Private,
                                    OracleTraceTag.Sharding,
                                    OracleTraceClassName.ShardRoutingCache,
                                    OracleTraceFuncName.OnSplitPartitionset,
                                    String.Format(
                                        "Decoded key {0}.",
                                        newKey != null ? newKey.ToString() : "NULL"));
                            }

                            // The event pair's two keys and the old pair's two keys are read from
                            // the first entry of each super key set. A null oldKey or newKey
                            // throws here, and the catch below reports it.
                            OracleShardingKeyImpl eventKey = newKey.SuperShardingKeys.Keys[0].Item1;
                            OracleShardingKeyImpl existingLowerLimit = newKey.SuperShardingKeys.Keys[0].Item2;
                            OracleShardingKeyImpl existingLeftKey = oldKey.SuperShardingKeys.Keys[0].Item1;
                            OracleShardingKeyImpl existingRightKey = oldKey.SuperShardingKeys.Keys[0].Item2;

                            if (eventKey.Equals(existingLeftKey))
                            {
                                newKey1 = new RoutingKey(oldKey.ShardingKeys,
                                    new RangeSuperShardingKeys(existingLowerLimit, eventKey));
                                newKey2 = new RoutingKey(oldKey.ShardingKeys,
                                    new RangeSuperShardingKeys(existingRightKey, existingLowerLimit));
                            }
                            else
                            {
                                newKey1 = new RoutingKey(oldKey.ShardingKeys,
                                   new RangeSuperShardingKeys(existingLowerLimit, eventKey));
                                newKey2 = new RoutingKey(oldKey.ShardingKeys,
                                    new RangeSuperShardingKeys(eventKey, existingLeftKey));
                            }
                        }
                        else if (ShardingType.LIST == shardingMetadata.SuperShardingType)
                        {
                            // For LIST super sharding, newKey1 holds the event's super values with
                            // the old sharding keys. newKey2 keeps the old super values not in the
                            // event. For example, old {X, Y, Z} and event {Z} give {Z} and {X, Y}.
                            newKey1 = DecodeUserShardingKeys(chunkEventArgs.ShardingKeys, true, oldKey.ShardingKeys);

                            if (ProviderConfig.m_bTraceLevelPrivate)
                            {
                                Trace.Write(OracleTraceLevel.Private,
                                    OracleTraceTag.Sharding,
                                    OracleTraceClassName.ShardRoutingCache,
                                    OracleTraceFuncName.OnSplitPartitionset,
                                    String.Format(
                                        "Decoded key {0}.",
                                        newKey1 != null ? newKey1.ToString() : "NULL"));
                            }

                            List<OracleShardingKeyImpl> newKeys = new List<OracleShardingKeyImpl>();
                            foreach (Tuple<OracleShardingKeyImpl, OracleShardingKeyImpl> keyPair in oldKey.SuperShardingKeys.Keys)
                            {
                                OracleShardingKeyImpl existingKey = keyPair.Item1;
                                if (!newKey1.SuperShardingKeys.Contains(existingKey))
                                {
                                    newKeys.Add(existingKey);
                                }
                            }
                            newKey2 = new RoutingKey(oldKey.ShardingKeys, new ListSuperShardingKeys(newKeys));
                        }
                        else
                        {
                            if (ProviderConfig.m_bTraceLevelPrivate)
                            {
                                Trace.Write(OracleTraceLevel.Private,
                                    OracleTraceTag.Sharding,
                                    OracleTraceClassName.ShardRoutingCache,
                                    OracleTraceFuncName.OnSplitPartitionset,
                                    String.Format(
                                        "Unexpected super shard key type {0}.",
                                        shardingMetadata.SuperShardingType));
                            }
                            return;
                        }

                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                            Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.OnSplitPartitionset,
                                String.Format(
                                    "Remove existing chunk."));
                        }

                        // The old chunk loses this instance and leaves the global maps once no
                        // instance serves it.
                        oldChunk.RemoveInstance(chunkEventArgs.Instance);
                        RemoveFromInstanceRelatedCaches(chunkEventArgs.Instance, oldChunk);
                        if (oldChunk.AllInstances.Count == 0)
                        {
                            Remove(oldChunk);
                        }

                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                            Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.OnSplitPartitionset,
                                String.Format(
                                    "Update source."));
                        }

                        // The first half receives this instance with the event priority and status
                        // Up, together with its per-instance entries.
                        Chunk chunk1 = Update(newKey1, chunkEventArgs.Chunk.ToUpper());
                        if (chunk1 != null)
                        {
                            chunk1.AddInstance(chunkEventArgs.Instance,
                                chunkEventArgs.Priority, ChunkStatus.Up);
                            AddToInstanceRelatedCaches(chunkEventArgs.Instance,
                                chunk1, newKey1);
                        }

                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                            Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.OnSplitPartitionset,
                                String.Format(
                                    "Update target."));
                        }

                        // The second half is stored under the same chunk name, but only in the
                        // global maps. No instance is attached to it here.
                        Chunk chunk2 = Update(newKey2, chunkEventArgs.Chunk.ToUpper());

                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                            // The second trace passes String.Empty as the instance because no
                            // instance was attached to chunk2.
                            TraceTopologyForChunk(chunkEventArgs, chunk1, chunkEventArgs.Instance, newKey1);
                            TraceTopologyForChunk(chunkEventArgs, chunk2, String.Empty, newKey2);
                        }
                    }
                    Cleanup();
                }
                catch (Exception ex)
                {
                    // Any exception in this handler, including null keys during the split, is
                    // traced and then dropped. The finally block still releases the write lock.
                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private,
                            OracleTraceTag.Sharding,
                            OracleTraceClassName.ShardRoutingCache,
                            OracleTraceFuncName.OnSplitPartitionset,
                            String.Format(
                                "Exception occurred {0}.",
                                ex.ToString()));
                    }
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnSplitPartitionset);
            }
        }

        /*
         * Reaction to a NEW_PARTITIONSET event.
         */
        internal void OnNewPartitionset(OracleChunkEventArgs chunkEventArgs)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnNewPartitionset);
            }


            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                    OracleTraceTag.Sharding,
                    OracleTraceClassName.ShardRoutingCache,
                    OracleTraceFuncName.OnNewPartitionset,
                    String.Format(
                       "Event Status = {0}, Chunk = {1}, Instance = {2}",
                        chunkEventArgs.Status, chunkEventArgs.Chunk, chunkEventArgs.Instance));
            }

            if (rwLock.TryEnterWriteLock(rwLockTimeout))
            {
                try
                {
                    // Registers a new partition set for one instance. Its key pairs the event's
                    // hash boundaries, as the sharding keys, with the event's values decoded as
                    // super sharding keys.
                    if (String.IsNullOrEmpty(chunkEventArgs.Chunk))
                    {
                        return;
                    }

                    // recover from previous error
                    if (!m_instances.Contains(chunkEventArgs.Instance))
                    {
                        if (ProviderConfig.m_bTraceLevelPrivate)
                            Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.OnNewPartitionset,
                                String.Format(
                                    "Unknown instance = {0}", chunkEventArgs.Instance));
                        // An unknown instance is traced and ignored. Its full load on the next
                        // connection will cover the partition set.
                        return;
                    }

                    // Only a New_Pset status adds anything. Other statuses reach Cleanup with no
                    // change.
                    if (OracleChunkEventStatus.New_Pset == chunkEventArgs.Status)
                    {
                        RoutingKey key = null;

                        // There’s no pre-defined concept of hash boundary in .NET program.
                        // Hash boundary gets defined w.r.t. partitionset id.
                        // So we take the key pair (LowerHashBoundary, HigherHashBoundary) to be
                        // our (x,value) for Hash case.
                        OracleShardingKeyImpl lowerKey = new OracleShardingKeyImpl();
                        // Each boundary key gets the boundary both as its decimal value and as its
                        // precomputed hash.
                        lowerKey.SetShardingKey(OracleDbType.Decimal, 
                            chunkEventArgs.LowerHashBoundary);
                        lowerKey.ShardKeyOraHash = chunkEventArgs.LowerHashBoundary;
                        lowerKey.Build();
                        OracleShardingKeyImpl higherKey = new OracleShardingKeyImpl();
                        higherKey.SetShardingKey(OracleDbType.Decimal,
                            chunkEventArgs.HigherHashBoundary);
                        higherKey.ShardKeyOraHash = chunkEventArgs.HigherHashBoundary;
                        higherKey.Build();
                        // The higher boundary is passed first, matching the argument order
                        // MakeRoutingKey uses for HashRangeShardingKeys.
                        ShardingKeys shardingKeys =
                            new HashRangeShardingKeys(higherKey, lowerKey);

                        // Both LIST and RANGE super sharding decode the same way, and the super
                        // sharding type picks the key form inside DecodeUserShardingKeys. Any
                        // other super type stops the handler.
                        if (ShardingType.RANGE == shardingMetadata.SuperShardingType)
                        {
                            key = DecodeUserShardingKeys(chunkEventArgs.ShardingKeys,
                                true, shardingKeys);
                        }
                        else if (ShardingType.LIST == shardingMetadata.SuperShardingType)
                        {
                            key = DecodeUserShardingKeys(chunkEventArgs.ShardingKeys,
                                true, shardingKeys);
                        }
                        else
                        {
                            return;
                        }

                        // With fUpdateName set, a chunk already stored under this key is renamed
                        // to the event's chunk name instead of a second chunk being created.
                        Chunk chunk = Update(key, chunkEventArgs.Chunk.ToUpper(), true);
                        if (chunk != null)
                        {
                            chunk.AddInstance(chunkEventArgs.Instance, 
                                chunkEventArgs.Priority, ChunkStatus.Up);
                            AddToInstanceRelatedCaches(chunkEventArgs.Instance, 
                                chunk, key);
                        }

                        // chunk can be null here. TraceTopologyForChunk catches the resulting
                        // exception.
                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                            TraceTopologyForChunk(chunkEventArgs, chunk, chunkEventArgs.Instance, key);
                        }
                    }
                    Cleanup();
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.OnNewPartitionset);
            }
        }

        /// <summary>
        /// Writes every map's view of one chunk and key to the private trace. Callers reach it only
        /// when private tracing is on, and while they hold the write lock.
        /// </summary>
        internal void TraceTopologyForChunk(OracleChunkEventArgs chunkEventArgs,
            Chunk chunk, string chunkInstance, RoutingKey routingKey)
        {
            Trace.Write(OracleTraceLevel.Private,
                       OracleTraceTag.Entry | OracleTraceTag.Sharding,
                       OracleTraceClassName.ShardRoutingCache,
                       OracleTraceFuncName.TraceTopologyForChunk);

            // Any exception, such as a null chunk or key, is swallowed so that tracing cannot
            // break the event handler that called it.
            try
            {
                Trace.Write(OracleTraceLevel.Private,
                            OracleTraceTag.Sharding,
                            OracleTraceClassName.ShardRoutingCache,
                            OracleTraceFuncName.TraceTopologyForChunk,
                            String.Format(
                                "Event Status = {0}, Event Chunk = {1}, Event Instance = {2}",
                                 chunkEventArgs.Status, chunkEventArgs.Chunk, chunkEventArgs.Instance));

                Trace.Write(OracleTraceLevel.Private,
                            OracleTraceTag.Sharding,
                            OracleTraceClassName.ShardRoutingCache,
                            OracleTraceFuncName.TraceTopologyForChunk,
                            String.Format(
                                "Chunk Name = {0}, Chunk Instance = {1}, Key = {2}",
                                 chunk.Name, chunkInstance,
                                 routingKey.ToString()));

                // Lists every chunk the range map returns for the routing key.
                foreach (Chunk mapChunk in this.shardingRangeMap.Get(routingKey))
                {
                    Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.TraceTopologyForChunk,
                                String.Format(
                                    "From Map: {0}", mapChunk.ToString()));
                }

                if (this.keysToChunks.ContainsKey(routingKey))
                {
                    Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.TraceTopologyForChunk,
                                String.Format(
                                    "Key to Chunk: {0}",
                                     (this.keysToChunks[routingKey]).ToString()));
                }

                if (this.chunksToKeys.ContainsKey(chunk))
                {
                    foreach (RoutingKey okey in this.chunksToKeys[chunk])
                    {
                        Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.TraceTopologyForChunk,
                                String.Format(
                                    "Chunk to Key: {0}",
                                     okey.ToString()));
                    }
                }

                // The same (instance, uppercased Name) key is used for both per-instance maps. The
                // absolute-name map shows entries only when AbsoluteName matches that form.
                Tuple<string, string> nameKey = new Tuple<string, string>(chunkInstance, chunk.Name.ToUpper());
                if (this.instsAndChunkNamesToKeys.ContainsKey(nameKey))
                {
                    foreach (RoutingKey nkey in this.instsAndChunkNamesToKeys[nameKey])
                    {
                        Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.TraceTopologyForChunk,
                                String.Format(
                                    "Key from Instance Map: {0}",
                                     nkey.ToString()));
                    }
                }

                if (this.instsAndChunkAbsNamesToChunks.ContainsKey(nameKey))
                {
                    foreach (Chunk achunk in this.instsAndChunkAbsNamesToChunks[nameKey])
                    {
                        Trace.Write(OracleTraceLevel.Private,
                                OracleTraceTag.Sharding,
                                OracleTraceClassName.ShardRoutingCache,
                                OracleTraceFuncName.TraceTopologyForChunk,
                                String.Format(
                                    "Chunk from Instance Map: {0}",
                                     achunk.ToString()));
                    }
                }

                // Joins the loaded instance names with single spaces. For example, instances "i1"
                // and "i2" give "i1 i2", and an empty list gives String.Empty.
                string insts = null;
                foreach (String instance in this.m_instances)
                {
                    if (insts == null)
                    {
                        insts = instance;
                    }
                    else
                    {
                        insts = insts + " " + instance;
                    }
                }
                if (insts == null)
                {
                    insts = String.Empty;
                }

                Trace.Write(OracleTraceLevel.Private,
                            OracleTraceTag.Sharding,
                            OracleTraceClassName.ShardRoutingCache,
                            OracleTraceFuncName.TraceTopologyForChunk,
                            String.Format(
                                "Instances = {0}", insts));

            }
            catch (Exception)
            {
                // Ignore any errors
            }

            Trace.Write(OracleTraceLevel.Private,
                       OracleTraceTag.Exit | OracleTraceTag.Sharding,
                       OracleTraceClassName.ShardRoutingCache,
                       OracleTraceFuncName.TraceTopologyForChunk);
        }

        /*
         * Given a routing key find a chunk. 
         * Return all instances serving the chunk in priority order. The client
         * is guaranteed to get all of them in one call. If two different chunks
         * are fetched and both are served by the same instance in the same priority
         * then the instance will appear twice in the array without distinguishing
         * the chunks it is associated with. We need to handle this in the caller.
         */
        internal String[] GetAllPriorityInstances(OracleShardingKeyImpl superShardingKey,
                                        OracleShardingKeyImpl shardingKey,
                                        bool bReadOnlyChunkOK,
                                        ref String chunkName,
                                        ref int chunkId,
                                        ref String[] excludedInstances,
                                        ref InstanceInfo[] includedInstanceInfos)
        {
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.GetAllPriorityInstances);
            }

            // The out values are reset first, so a lock timeout, an invalid key or a missing chunk
            // leaves them null or 0.
            chunkName = null;
            chunkId = 0;
            excludedInstances = null;
            includedInstanceInfos = null;
            
            // On read lock timeout the method returns null without touching any map.
            if (rwLock.TryEnterReadLock(rwLockTimeout))
            {
                try
                {
                    // A missing or invalid sharding key, or an invalid super sharding key, returns
                    // null.
                    if (!ValidateShardKeys(superShardingKey, shardingKey))
                    {
                        return null;
                    }
                    
                    // A null result means no chunk covers the key pair, and the method returns
                    // null.
                    List<Chunk> chunks = GetChunks(superShardingKey, shardingKey);
                    if (chunks == null)
                    {
                        //no instance serves this chunk
                        return null;
                    }
                    
                    List<InstanceInfo> preferredInstanceList = new List<InstanceInfo>();
                    List<InstanceInfo> excludedInstanceList = new List<InstanceInfo>();
                    List<String> preferredInstanceStrList = new List<String>();
                    List<String> excludedInstanceStrList = new List<String>();

                    // chunkName and chunkId describe the first chunk returned, even when several
                    // chunks match.
                    foreach (Chunk chunk in chunks)
                    {
                        if (chunkName == null)
                        {
                            chunkName = chunk.AbsoluteName;
                            chunkId = chunk.Id;
                        } 
                    
                        //Get the instances serving this chunk in the highest priority list
                        //All these instance should be tried.
                        List<string> listPriorityStrList = chunk.AllHighestPriorityInstances;
                        // Only the highest-priority instances of each chunk are reported.
                        // Lower-priority instances are left out.
                        if (listPriorityStrList != null && listPriorityStrList.Count > 0)
                        {
                            foreach (string prInst in listPriorityStrList)
                            {
                                ChunkStatus status = chunk.GetInstanceStatus(prInst);
                                int priority = chunk.GetInstancePriority(prInst);
                                // ReadOnly copies, set by OnMigrateChunk, go to the excluded list.
                                // All other statuses go to the preferred list.
                                if (ChunkStatus.ReadOnly == status)
                                {
                                    excludedInstanceList.Add(new InstanceInfo(prInst,
                                                                    chunk.AbsoluteName,
                                                                    chunk.Id,
                                                                    status, 
                                                                    priority));
                                    excludedInstanceStrList.Add(prInst);
                                }
                                else
                                {
                                    preferredInstanceList.Add(new InstanceInfo(prInst,
                                                                    chunk.AbsoluteName,
                                                                    chunk.Id,
                                                                    status, 
                                                                    priority)); 
                                    preferredInstanceStrList.Add(prInst); 
                                }
                            }
                        }
                    }
                    
                    // decide which of the lists to return    
                    String[] includedInstanceList = null;
                    // Preferred instances always come first. For example, with preferred [a, b]
                    // and read-only [c], accepting read-only returns [a, b, c] and sets
                    // excludedInstances to null. Otherwise it returns [a, b] and sets
                    // excludedInstances to [c].
                    if (bReadOnlyChunkOK)
                    {
                        includedInstanceList = new String[preferredInstanceStrList.Count 
                                                        + excludedInstanceStrList.Count];
                        excludedInstances = null;
                        includedInstanceInfos = 
                                        new InstanceInfo[preferredInstanceStrList.Count 
                                                            + excludedInstanceStrList.Count];
                    }
                    else
                    {
                        includedInstanceList = new String[preferredInstanceStrList.Count];
                        excludedInstances = new String[excludedInstanceStrList.Count];
                        includedInstanceInfos = 
                                        new InstanceInfo[preferredInstanceStrList.Count];
                    }
                    
                    // includedInstanceInfos follows the same order as the returned names, so index
                    // i in one array describes index i in the other.
                    preferredInstanceStrList.CopyTo(includedInstanceList);
                    preferredInstanceList.CopyTo(includedInstanceInfos);
 
                    if (bReadOnlyChunkOK)
                    {
                        excludedInstanceStrList.CopyTo(includedInstanceList,
                                                    preferredInstanceStrList.Count);
                        excludedInstanceList.CopyTo(includedInstanceInfos, 
                                                    preferredInstanceList.Count);
                    }
                    else
                    {
                        excludedInstanceStrList.CopyTo(excludedInstances);
                    }       
                    return includedInstanceList;
                }
                finally
                {
                    // The exit trace is written only on the path where the lock was taken.
                    rwLock.ExitReadLock();
                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private,
                                   OracleTraceTag.Exit | OracleTraceTag.Sharding,
                                   OracleTraceClassName.ShardRoutingCache,
                                   OracleTraceFuncName.GetAllPriorityInstances);
                    }
                }
            }
            else
            {
                return null;
            }
        }

        /*
         * Return the list of instances serving ALL the chunks corresponding to given
         * routing key.
         */
        internal List<String> GetAllInstances(OracleShardingKeyImpl superShardingKey,
                                        OracleShardingKeyImpl shardingKey)
        {
            // Returns null on lock timeout or an invalid key. It returns an empty list when no
            // chunk covers the key, and otherwise every instance of every matching chunk.
            if (rwLock.TryEnterReadLock(rwLockTimeout))
            {
                try
                {
                    if (!ValidateShardKeys(superShardingKey, shardingKey))
                    {
                        return null;
                    }
                    
                    List<String> instances = new List<String>();
                    List<Chunk> chunks = GetChunks(superShardingKey, shardingKey);
                    if (chunks == null)
                    {
                        //no instance serves this chunk
                        return instances;
                    }

                    // An instance serving several matching chunks appears once per chunk, because
                    // no duplicates are removed.
                    foreach(Chunk chunk in chunks)
                    {
                        HashSet<String> chunkInstances = chunk.AllInstances;
                        if (chunkInstances != null && chunkInstances.Count > 0)
                        {
                            instances.AddRange(chunkInstances);
                        }
                    }
                    
                    return instances;
                }
                finally
                {
                    rwLock.ExitReadLock();
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The sharding key is required and must be valid for the current metadata. The super
        /// sharding key may be null, but when it is given it must also be valid.
        /// </summary>
        private bool ValidateShardKeys(OracleShardingKeyImpl superShardingKey, OracleShardingKeyImpl shardingKey)
        {
            // validate sharding key
            if (shardingKey == null || !shardingKey.IsValid(shardingMetadata))
            {
                return false;
            }
            // validate super sharding key
            if (superShardingKey != null && !superShardingKey.IsValid(shardingMetadata))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called from OnConnectionCreation under the write lock. Empties every map and
        /// m_instances, so each instance reloads on its next connection.
        /// </summary>
        internal void ClearCache()
        {
            // A fresh metadata object makes FetchShardingMetadata query the server again instead
            // of returning early.
            shardingMetadata = new ShardingMetadata();
            shardingRangeMap.Clear();
            keysToChunks.Clear();
            chunksToKeys.Clear();
            instsAndChunkNamesToKeys.Clear();
            instsAndChunkAbsNamesToChunks.Clear();
            m_instances.Clear();
        }

        /*
         * ============================== Private methods ==============================
         */
        private List<Chunk> GetChunks(OracleShardingKeyImpl superShardingKey, OracleShardingKeyImpl shardingKey)
        {
            // The key pair is passed straight to the range map, which holds the actual lookup
            // rules.
            return shardingRangeMap.Get(superShardingKey, shardingKey);
        }

        // Computes Oracle hash value for distributing user's sharding key
        internal long GetShardKeyOraHash(OracleShardingKeyImpl key)
        {
            // Only HASH sharding computes a hash from the key and metadata. Every other type gets
            // the fixed DEFAULT_ORA_HASH.
            if(ShardingType.HASH == shardingMetadata.ShardingType)
                return key.ComputeShardKeyOraHash(shardingMetadata);
            else
                return OracleShardingKeyImpl.DEFAULT_ORA_HASH;
        }

        /// <summary>
        /// Returns the stored set for (instance, absolute name), or a new empty set when there is
        /// none.
        /// </summary>
        private HashSet<Chunk> GetChunks(String instanceName, String chunkAbsName)
        {
            Tuple<string, string> nameKey = new Tuple<string, string>(instanceName, chunkAbsName);
            HashSet<Chunk> chunks = null;
            try
            {
                chunks = instsAndChunkAbsNamesToChunks[nameKey];
            }
            catch (KeyNotFoundException)
            {
                chunks = new HashSet<Chunk>();
            }
            return chunks;
        }

        // Version of the above function that does not take instance name
        // as input arg.
        private HashSet<Chunk> GetChunks(String chunkAbsName)
        {
            // Collects the chunks with this absolute name from every instance by scanning the
            // whole map.
            HashSet<Chunk> chunks = new HashSet<Chunk>();

            foreach (KeyValuePair<Tuple<string, string>, 
                    HashSet<Chunk>> kvp in instsAndChunkAbsNamesToChunks)
            {
                if (kvp.Key.Item2.Equals(chunkAbsName))
                {
                    chunks.UnionWith(kvp.Value);
                }
            }
            return chunks;
        }

        /// <summary>
        /// Uses the instance-specific lookup when instanceName is set and the all-instance scan
        /// when it is null. Returns the first chunk enumerated, or null when the set is empty.
        /// </summary>
        private Chunk GetMatchingChunk(String instanceName, String chunkAbsName)
        {
            Chunk ret = null;
            IEnumerator<Chunk> chunkEnumerator = 
                    (instanceName != null 
                        ? GetChunks(instanceName, chunkAbsName).GetEnumerator()
                        : GetChunks(chunkAbsName).GetEnumerator());
            if (chunkEnumerator.MoveNext())
            {
                ret = chunkEnumerator.Current;
            }
            return ret;
        }

        /// <summary>
        /// Reads this instance's chunk rows and stores one routing entry per row. It returns false
        /// when any exception occurs, including a chunk that Update cannot store.
        /// FetchInstanceChunksMetadata swallows its own errors, so a failed query gives an empty
        /// list and a true result with nothing loaded.
        /// </summary>
        private bool BuildTopologyForInstance(OracleConnection connection, String serviceName)
        {
            // Initializing it to true assuming we will succeed, we set it to false if there
            // is any failure. We attempt resetting the cache and trying again when 
            // cache building fails. 
            // This could fail when one connection is for a 12.2 shardspace and the other one is 
            // for a 18.1+ shardspace.
            bool status = true;

            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Entry | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.BuildTopologyForInstance);
            }

            try
            {
                String instance = connection.InstanceName;
                List<Chunk.Metadata> instChunksInfo = FetchInstanceChunksMetadata(connection, serviceName);

                // Optimization for Super Shard Keys that are same accross the chunks
                // Currently it works only if there are 2
                // unique super shard keys accross the chunks.
                SuperShardingKeys defaultSSKeys = null;
                SuperShardingKeys preSplitSSKeys = null;
                int dbmajorVersion = int.Parse(connection.ServerVersion.Split('.')[0]);
                // This check only picks the trace message. The real version switch is inside the
                // loop and in MakeRoutingKey.
                if ( dbmajorVersion >= 23)
                {
                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private,
                            OracleTraceTag.Sharding,
                            OracleTraceClassName.ShardRoutingCache,
                            OracleTraceFuncName.BuildTopologyForInstance,
                            String.Format("Using optimization for super shard keys."));
                    }
                }
                else
                {
                    if (ProviderConfig.m_bTraceLevelPrivate)
                    {
                        Trace.Write(OracleTraceLevel.Private,
                            OracleTraceTag.Sharding,
                            OracleTraceClassName.ShardRoutingCache,
                            OracleTraceFuncName.BuildTopologyForInstance,
                            String.Format("Not using optimization for super shard keys."));
                    }
                }


                foreach (Chunk.Metadata chunkInfo in instChunksInfo)
                {
                    // A null key, from metadata of an unexpected type or keys that could not be
                    // decoded, skips the row without failing the build.
                    RoutingKey key = MakeRoutingKey(chunkInfo, defaultSSKeys, preSplitSSKeys, dbmajorVersion);
                    if(key != null)
                    {
                        // Collect the original superkeys used by default and preshard 
                        // chunks during initial registration of sharding shape.
                        // Server already guarantees the same superkeys for all default chunks 
                        // and also same superkeys for all preshard chunks.
                        // Note : For RANGE SSK case, it will only work if server sent the 
                        // RangeSuperShardingKey in order of defaultChunk, presharChunk1,preshardChunk2.
                        if (dbmajorVersion >= 23)
                        {
                            // For major version 23 and later, the first super keys seen for rows
                            // with GroupId 0 and for rows with another GroupId are kept.
                            // MakeRoutingKey then reuses them for later rows of the same kind
                            // instead of decoding each row again.
                            if (chunkInfo.GroupId == 0 && preSplitSSKeys == null)
                            {
                                preSplitSSKeys = key.SuperShardingKeys;
                            }
                            if (chunkInfo.GroupId != 0 && defaultSSKeys == null)
                            {
                                defaultSSKeys = key.SuperShardingKeys;
                            }
                        }

                        String chunkName = chunkInfo.ChunkName;

                        if (ProviderConfig.m_bTraceLevelPrivate)
                        {
                            Trace.Write(OracleTraceLevel.Private,
                                        OracleTraceTag.Sharding,
                                        OracleTraceClassName.ShardRoutingCache,
                                        OracleTraceFuncName.BuildTopologyForInstance,
                                        String.Format(
                                            "Chunk = {0}, {1}, instance = {2}, priority = {3}, status = {4}",
                                            chunkInfo.ChunkName, key.ToString(), instance,
                                            chunkInfo.Priority, chunkInfo.Status));
                        }

                        // With fUpdateName set, a key already stored under another chunk name
                        // takes this row's name.
                        Chunk chunk = Update(key, chunkName, true);
                        if (chunk != null)
                        {
                            chunk.AddInstance(instance, chunkInfo.Priority, chunkInfo.Status);
                            chunk.Id = chunkInfo.ChunkId;
                            chunk.UniqueId = chunkInfo.ChunkUniqueId;
                            AddToInstanceRelatedCaches(instance, chunk, key);
                            // A chunk read as ReadOnly creates an entry in the dispenser's static
                            // m_sChunkUpEvents with the database name, chunk id and chunk name.
                            if(ChunkStatus.ReadOnly == chunkInfo.Status)
                            {
                                OracleConnectionDispenser<OraclePoolManager, OraclePool, OracleConnectionImpl>.m_sChunkUpEvents.CreateEvent(connection.DatabaseName,
                                                                                       chunk.Id,
                                                                                       chunkName);
                            }
                        }
                        else
                        {
                            // Failed to add chunk. Need to reset and try again
                            throw new Exception();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Every failure in the build is reported only through this false result.
                status = false;
            }
            if (ProviderConfig.m_bTraceLevelPrivate)
            {
                Trace.Write(OracleTraceLevel.Private,
                           OracleTraceTag.Exit | OracleTraceTag.Sharding,
                           OracleTraceClassName.ShardRoutingCache,
                           OracleTraceFuncName.BuildTopologyForInstance);
            }
            return status;
        }

        /*
         * Update the chunk belonging to the given routing key.
         * Return the old chunk if exists otherwise create a new one. 
         */
        private Chunk Update(RoutingKey routingKey, String chunkName, bool fUpdateName = false)
        {
            // Returns null for a null key or an empty name. Otherwise it returns the chunk already
            // stored under the key or a newly stored one. For example, if key K holds chunk "C1",
            // Update(K, "C2", true) renames it to "C2" and returns it, while Update(K, "C2")
            // returns "C1" unchanged.
            if (routingKey == null || String.IsNullOrEmpty(chunkName))
            {
                return null;
            }
            // The new Chunk is built on every call and dropped when the key already has a chunk.
            Chunk chunk = new Chunk(chunkName);
            Chunk chunkInKey = Get(routingKey);
            if (chunkInKey != null && !chunkInKey.Name.Equals(chunkName) && fUpdateName)
            {
                chunkInKey.Name = chunkName;
            }
            if (chunkInKey == null)
            {
                Put(routingKey, chunk);
                return chunk;
            }
            return chunkInKey;
        }

        /*
         * Select any of the routing keys corresponding to the chunk, given the instance
         * and chunk name. The assumption is that all the keys for a chunk would have
         * the same details for superSharding keys - even during chunk move operation.
         */
        private RoutingKey GetRoutingKeysForVersionedChunk(String instanceName, String chunkName)
        {
            // Returns one routing key that a chunk name maps to, for one instance or, when
            // instanceName is null, for any instance. The first key enumerated is taken, so with
            // several keys the choice follows HashSet order.
            try
            {
                Tuple<string, string> nameKey = new Tuple<string, string>(instanceName, chunkName);
                HashSet<RoutingKey> keys = null;
                // The null-instance branch scans every (instance, name) entry and joins the
                // matching key sets.
                if (instanceName == null)
                {
                    keys = new HashSet<RoutingKey>();
                    foreach (KeyValuePair<Tuple<string, string>, 
                            HashSet<RoutingKey>> kvp in instsAndChunkNamesToKeys)
                    {
                        if (kvp.Key.Item2.Equals(chunkName))
                        {
                            keys.UnionWith(kvp.Value);
                        }
                    }
                }
                else 
                {
                    // A missing entry makes the indexer throw KeyNotFoundException, which becomes
                    // a null result below.
                    keys = instsAndChunkNamesToKeys[nameKey];
                }
                RoutingKey ret = null;
                IEnumerator<RoutingKey> keysEnumerator = keys.GetEnumerator();
                // An empty set also gives null.
                if (keysEnumerator.MoveNext())
                {
                    ret = keysEnumerator.Current;
                }
                return ret;
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Stores a key in the range map, in keysToChunks and in the chunk's reverse key set. This
        /// must happen under the write lock, with the key not yet present in keysToChunks.
        /// </summary>
        private void Put(RoutingKey routingKey, Chunk chunk)
        {
            this.shardingRangeMap.Put(routingKey, chunk);
            // Dictionary.Add throws ArgumentException when the key is already mapped.
            this.keysToChunks.Add(routingKey, chunk);

            HashSet<RoutingKey> keys = null;
            // The first key of a chunk creates its reverse set, and later keys are added to the
            // same set.
            try
            {
                keys = chunksToKeys[chunk];
            }
            catch (KeyNotFoundException)
            {
                keys = new HashSet<RoutingKey>();
                chunksToKeys[chunk] = keys;
            }
            keys.Add(routingKey);
        }

        private void AddToInstanceRelatedCaches(String instanceName, Chunk chunk, 
                                                RoutingKey routingKey)
        {
            // Adds the key under (instance, Name) and the chunk under (instance, AbsoluteName),
            // creating either set on first use. These are the two entries
            // RemoveFromInstanceRelatedCaches later deletes.
            Tuple<string, string> nameKey = new Tuple<string, string>(instanceName, chunk.Name);
            HashSet<RoutingKey> keys = null;
            try
            {
                keys = instsAndChunkNamesToKeys[nameKey];
            }
            catch (KeyNotFoundException)
            {
                keys = new HashSet<RoutingKey>();
                instsAndChunkNamesToKeys[nameKey] = keys;
            }
            keys.Add(routingKey);
            
            // A chunk added twice for the same instance stays once in the set, because HashSet
            // ignores duplicates.
            Tuple<string, string> absnameKey = 
                new Tuple<string, string>(instanceName, chunk.AbsoluteName);
            HashSet<Chunk> chunks = null;
            try 
            {
                chunks = instsAndChunkAbsNamesToChunks[absnameKey];
            }
            catch (KeyNotFoundException)
            {
                chunks = new HashSet<Chunk>();
                instsAndChunkAbsNamesToChunks[absnameKey] = chunks;
            }
            chunks.Add(chunk);
        }

        /// <summary>
        /// Carries out only the name-to-key half of AddToInstanceRelatedCaches.
        /// </summary>
        private void PutNameToKey(String instanceName, Chunk chunk, RoutingKey routingKey)
        {
            Tuple<string, string> nameKey = new Tuple<string, string>(instanceName, chunk.Name);
            HashSet<RoutingKey> keys = null;
            try
            {
                keys = instsAndChunkNamesToKeys[nameKey];
            }
            catch (KeyNotFoundException)
            {
                keys = new HashSet<RoutingKey>();
                instsAndChunkNamesToKeys[nameKey] = keys ;
            }
            keys.Add(routingKey);
        }

        /// <summary>
        /// Carries out only the absolute-name-to-chunk half of AddToInstanceRelatedCaches.
        /// </summary>
        private void PutNameToChunk(String instanceName, Chunk chunk)
        {
            Tuple<string, string> nameKey = new Tuple<string, string>(instanceName, chunk.AbsoluteName);
            HashSet<Chunk> chunks = null;
            try
            {
                chunks = instsAndChunkAbsNamesToChunks[nameKey];
            }
            catch (KeyNotFoundException)
            {
                chunks = new HashSet<Chunk>();
                instsAndChunkAbsNamesToChunks[nameKey] = chunks;
            }
            chunks.Add(chunk);
        }

        /// <summary>
        /// Throws ArgumentNullException when any argument is null, and otherwise swaps the chunk
        /// for this key in the range map alone.
        /// </summary>
        private void Replace(RoutingKey routingKey, Chunk oldChunk, Chunk newChunk)
        {
            if (routingKey == null || oldChunk == null || newChunk == null)
            {
                throw new ArgumentNullException();
            }
            this.shardingRangeMap.Replace(routingKey, oldChunk, newChunk);
        }

        /// <summary>
        /// Returns the chunk stored for the key, or null when the key is absent.
        /// </summary>
        private Chunk Get(RoutingKey routingKey)
        {
            try
            {
                return this.keysToChunks[routingKey];
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Takes every routing key of the chunk out of the range map and keysToChunks, then drops
        /// the chunk's reverse entry. A chunk with no reverse entry is left alone. Per-instance
        /// entries are not touched here.
        /// </summary>
        private void Remove(Chunk chunk)
        {
            try 
            {
                // The loop changes only the other two maps, so iterating this set while removing
                // is allowed.
                HashSet<RoutingKey> routingKeys = this.chunksToKeys[chunk];
                foreach (RoutingKey key in routingKeys)
                {
                    this.shardingRangeMap.Remove(key, chunk);
                    this.keysToChunks.Remove(key);
                }
                // The set is cleared as well as removed, so any code still holding it sees it
                // empty.
                routingKeys.Clear();
                this.chunksToKeys.Remove(chunk);

            }
            catch (KeyNotFoundException)
            {
                return;
            }
        }

        /// <summary>
        /// Deletes both per-instance entries of this instance and chunk. A missing entry is
        /// ignored.
        /// </summary>
        private void RemoveFromInstanceRelatedCaches(String instanceName, Chunk chunk)
        {
           RemoveNameToKey(instanceName, chunk);
           RemoveNameToChunk(instanceName, chunk);
        }

        private void RemoveNameToKey(String instanceName, Chunk chunk)
        {
            try 
            {
                Tuple<string, string> nameKey = new Tuple<string, string>(instanceName, chunk.Name);
                // Clears the set before removing its entry, so an earlier reference to the set
                // also sees it empty.
                instsAndChunkNamesToKeys[nameKey].Clear();
                this.instsAndChunkNamesToKeys.Remove(nameKey);
            }
            catch (KeyNotFoundException)
            {
                //ignore
            }
        }

        /// <summary>
        /// Same as RemoveNameToKey, for the absolute-name-to-chunk map.
        /// </summary>
        private void RemoveNameToChunk(String instanceName, Chunk chunk)
        {
            try
            {
                Tuple<string, string> nameKey = new Tuple<string, string>(instanceName, chunk.AbsoluteName);
                instsAndChunkAbsNamesToChunks[nameKey].Clear();
                this.instsAndChunkAbsNamesToChunks.Remove(nameKey);
            }
            catch (KeyNotFoundException)
            {
                //ignore
            }
        }

        private void Cleanup()
        {
        }

        /// <summary>
        /// Turns one chunk row into a routing key: the super keys come from the GroupKey columns
        /// and the sharding keys from the ShardKey columns, each decoded by the metadata's types.
        /// Returns null for unsupported types or keys that cannot be decoded. Range and hash keys
        /// use only the first decoded value of each bound.
        /// </summary>
        private RoutingKey MakeRoutingKey(Chunk.Metadata chunkInfo, SuperShardingKeys defaultSSKeys, 
                                            SuperShardingKeys preSplitSSKeys, int dbServerVersion)
        {
            List<OracleShardingKeyImpl> shardingKeyArray = null, shardingKeyArrayLow = null;

            ShardingType superShardingtype = shardingMetadata.SuperShardingType;
            SuperShardingKeys superShardingKeys = null;

            // NONE super sharding gives a key with null super keys. Types other than NONE, LIST
            // and RANGE make the whole key null.
            if (ShardingType.NONE == superShardingtype)
            {
                superShardingKeys = null;
            }
            else if (ShardingType.LIST == superShardingtype || ShardingType.RANGE == superShardingtype)
            {
                // Optimization for Super Shard Keys that are same accross the chunks
                // This is available for 23c server or higher. SuperShardingKeys could be null if 
                // there had been some error encountered while decoding the SSK.
                if (dbServerVersion >= 23 && chunkInfo.GroupId == 0 && preSplitSSKeys != null)
                {
                    // Reuses the super keys collected by BuildTopologyForInstance, GroupId 0 rows
                    // taking preSplitSSKeys and other rows taking defaultSSKeys. This happens only
                    // for major version 23 and later, once those keys have been set.
                    superShardingKeys = preSplitSSKeys;
                }
                else if (dbServerVersion >= 23 && chunkInfo.GroupId != 0 && defaultSSKeys != null)
                {
                    superShardingKeys = defaultSSKeys;
                }
                else if(ShardingType.LIST == shardingMetadata.SuperShardingType) 
                {
                    // LIST super keys decode the high group column only.
                    shardingKeyArray = OracleShardingKeyImpl.DecodeKeys(chunkInfo.GroupKeyHigh, 
                                                shardingMetadata, true, true);
                    if (shardingKeyArray == null)
                    {
                        return null;
                    }
                    superShardingKeys = new ListSuperShardingKeys(shardingKeyArray);
                }
                else if (ShardingType.RANGE == shardingMetadata.SuperShardingType)
                {
                    // RANGE super keys decode both group columns. The high and low bounds differ
                    // only in the last flag passed to DecodeKeys.
                    shardingKeyArray = OracleShardingKeyImpl.DecodeKeys(chunkInfo.GroupKeyHigh, 
                                                shardingMetadata, true, true);
                    shardingKeyArrayLow = OracleShardingKeyImpl.DecodeKeys(chunkInfo.GroupKeyLow, 
                                                shardingMetadata, true, false);
                    if (shardingKeyArray == null || shardingKeyArrayLow == null)
                    {
                        return null;
                    }
                    // The high bound is passed first and the low bound second.
                    superShardingKeys = new RangeSuperShardingKeys(
                                                shardingKeyArray[0],
                                                shardingKeyArrayLow[0]);
                }
            }
            else
            {
                return null;
            }

            ShardingType type = shardingMetadata.ShardingType;
            ShardingKeys shardingKeys = null;

            // LIST sharding uses every value in the high column.
            if (ShardingType.LIST == type)
            {
                shardingKeyArray = OracleShardingKeyImpl.DecodeKeys(chunkInfo.ShardKeyHigh, 
                                        shardingMetadata, false, true);
                if (shardingKeyArray == null)
                {
                    return null;
                }
                shardingKeys = new ListShardingKeys(shardingKeyArray);
            }
            else if (ShardingType.RANGE == type)
            {
                // RANGE sharding builds one range from the first high and first low values.
                shardingKeyArray = OracleShardingKeyImpl.DecodeKeys(chunkInfo.ShardKeyHigh, 
                                        shardingMetadata, false, true);
                shardingKeyArrayLow = OracleShardingKeyImpl.DecodeKeys(chunkInfo.ShardKeyLow, 
                                        shardingMetadata, false, false);
                if (shardingKeyArray == null || shardingKeyArrayLow == null)
                {
                    return null;
                }
                shardingKeys = new RangeShardingKeys(
                                        shardingKeyArray[0],
                                        shardingKeyArrayLow[0]);
            }
            else if (ShardingType.HASH == type)
            {
                // HASH sharding builds the hash range the same way from the high and low columns.
                shardingKeyArray = OracleShardingKeyImpl.DecodeKeys(chunkInfo.ShardKeyHigh, 
                                        shardingMetadata, false, true);
                shardingKeyArrayLow = OracleShardingKeyImpl.DecodeKeys(chunkInfo.ShardKeyLow, 
                                        shardingMetadata, false, false);
                if (shardingKeyArray == null || shardingKeyArrayLow == null)
                {
                    return null;
                }
                shardingKeys = new HashRangeShardingKeys(
                                        shardingKeyArray[0],
                                        shardingKeyArrayLow[0]);
            }
            else
            {
                return null;
            }

            return new RoutingKey(shardingKeys, superShardingKeys);
        }

        /*
         * Decode the sharding and superSharding keys applicable to Chunk Add,
         * Chunk Add Values, Chunk Merge and Chunk Split operations.
         */
        private RoutingKey DecodeUserShardingKeys(String[] sKeys, bool isSuperShardingKey = false,
            ShardingKeys shardingKeysParam = null)
        {
            // Turns an event's key strings into a RoutingKey. At sharding level it fills only the
            // sharding keys. At super level it fills only the super keys and passes
            // shardingKeysParam through unchanged. Returns null for types other than LIST and
            // RANGE, for decode failures, and for RANGE input that has more than two values.
            ShardingMetadata metadata = shardingMetadata;
            ShardingType type = isSuperShardingKey 
                                    ? metadata.SuperShardingType 
                                    : metadata.ShardingType;

            //Decode sharding key(s) of this chunk
            List<byte[]> shardingKeyArray1 = new List<byte[]>(); 
            // Each string is base64-decoded, except MAXVALUE and MINVALUE in any letter case,
            // which become empty byte arrays. A string that is not valid base64 makes
            // Convert.FromBase64String throw FormatException.
            for(int j = 0; j < sKeys.Length; j++)
            {    
                if(sKeys[j].Equals("MAXVALUE", StringComparison.InvariantCultureIgnoreCase)
                    || sKeys[j].Equals("MINVALUE", StringComparison.InvariantCultureIgnoreCase))
                {
                    shardingKeyArray1.Add(new byte[0]);
                }
                else
                {
                    shardingKeyArray1.Add(Convert.FromBase64String(sKeys[j]));
                }
            }
            SuperShardingKeys superShardingKeys = null;
            ShardingKeys shardingKeys = shardingKeysParam;

            // LIST decodes all values with the last DecodeKeys flag false.
            if (ShardingType.LIST == type)
            {
                List<OracleShardingKeyImpl> list = OracleShardingKeyImpl.DecodeKeys(shardingKeyArray1, 
                                    shardingMetadata, isSuperShardingKey, false);
                if (list == null)
                {
                    return null;
                }
                if (isSuperShardingKey)
                {
                    superShardingKeys = new ListSuperShardingKeys(list);
                }
                else
                {
                    shardingKeys = new ListShardingKeys(list);
                }
            }
            else if (ShardingType.RANGE == type)
            {
                switch (shardingKeyArray1.Count)
                {
                    // A single RANGE value is treated as a one-element list, such as a split
                    // point.
                    case 1:
                        {
                            List<OracleShardingKeyImpl> list = OracleShardingKeyImpl.DecodeKeys(shardingKeyArray1, shardingMetadata, 
                                                            isSuperShardingKey, false);
                            if (list == null)
                            {
                                return null;
                            }
                            if (isSuperShardingKey)
                            {
                                superShardingKeys = new ListSuperShardingKeys(list);
                            }
                            else
                            {
                                shardingKeys = new ListShardingKeys(list);
                            }
                        }
                        break;
                    // Two RANGE values form a range. The first string is decoded as the lower
                    // bound and the second, with the last flag true, as the upper bound. The upper
                    // bound is passed to the constructor first.
                    case 2: 
                        {
                            List<OracleShardingKeyImpl> list1 = OracleShardingKeyImpl.DecodeKeys(
                                    shardingKeyArray1.GetRange(0,1), 
                                    shardingMetadata, isSuperShardingKey, false);
                            List<OracleShardingKeyImpl> list2 = OracleShardingKeyImpl.DecodeKeys(
                                    shardingKeyArray1.GetRange(1,1), 
                                    shardingMetadata, isSuperShardingKey, true);
                            if (list1 == null || list2 == null || 
                                list1.Count == 0 || list2.Count == 0)
                            {
                                return null;
                            }
                            if (isSuperShardingKey)
                            {
                                superShardingKeys = new RangeSuperShardingKeys(
                                    list2[0],
                                    list1[0]);
                            }
                            else
                            {
                               shardingKeys = new RangeShardingKeys(
                                    list2[0],
                                    list1[0]);
                            }
                        }
                        break;
                    // Zero values or more than two values give null.
                    default:
                        return null;
                }
            }
            else
            {
                // Types other than LIST and RANGE, including HASH, are not decoded from events.
                return null;
            }
            return new RoutingKey(shardingKeys, superShardingKeys);
        }

        /*
         * Fetch sharding metadata from V$ view.
         */
        private List<Chunk.Metadata> FetchInstanceChunksMetadata(OracleConnection conn, 
            String serviceName)
        {
            // Reads one row per local chunk for the service. Any exception, including a failed
            // query, is swallowed, so the list holds whatever rows were read before the failure.
            List<Chunk.Metadata> metaList = new List<Chunk.Metadata>();

            String sql = "";
            // Picks the SQL text by major server version. Below 19 the query reads every local
            // chunk. From 19 to 22 it filters by the table family of the service. From 23 it also
            // reads GRP_ID.
            int majorVersion = int.Parse(conn.ServerVersion.Split('.')[0]);

            if (19 > majorVersion)
            {
                sql =
                @"SELECT CHUNK_NAME, SHARD_KEY_LOW, SHARD_KEY_HIGH, GROUP_KEY_LOW, 
                      GROUP_KEY_HIGH, PRIORITY, CHUNK_ID, SHARD_NAME, CHUNK_UNIQUE_ID, STATE 
                      FROM LOCAL_CHUNKS 
                      WHERE SHARD_KEY_LOW is not NULL AND SHARD_KEY_HIGH IS NOT NULL AND CHUNK_NAME is not NULL";
            }
            else if(23 > majorVersion)
            {
                sql =
            "SELECT CHUNK_NAME, SHARD_KEY_LOW, SHARD_KEY_HIGH, GROUP_KEY_LOW , GROUP_KEY_HIGH, PRIORITY, CHUNK_ID," +
            " SHARD_NAME, CHUNK_UNIQUE_ID, STATE FROM LOCAL_CHUNKS WHERE TABFAM_ID=(SELECT TABFAM_ID " +
            "FROM  LOCAL_TABLE_FAMILY_SERVICES WHERE SERVICE_NAME=:1) AND SHARD_KEY_LOW is not NULL AND " +
             "SHARD_KEY_HIGH IS NOT NULL AND CHUNK_NAME is not NULL";
            }
            else
            {
                sql =
            "SELECT CHUNK_NAME, SHARD_KEY_LOW, SHARD_KEY_HIGH, GROUP_KEY_LOW , GROUP_KEY_HIGH, PRIORITY, CHUNK_ID," +
            " SHARD_NAME, CHUNK_UNIQUE_ID, STATE, GRP_ID FROM LOCAL_CHUNKS WHERE TABFAM_ID=(SELECT TABFAM_ID " +
            "FROM  LOCAL_TABLE_FAMILY_SERVICES WHERE SERVICE_NAME=:1) AND SHARD_KEY_LOW is not NULL AND " +
             "SHARD_KEY_HIGH IS NOT NULL AND CHUNK_NAME is not NULL";
            }

            OracleCommand comm = null;
            OracleDataReader reader = null;
            try
            {
                comm = new OracleCommand(sql, conn);
                // With BindByName false the parameter binds by position to :1, so its name does
                // not matter.
                comm.BindByName = false;
                comm.Parameters.Add("prmServiceName", OracleDbType.Varchar2, serviceName, ParameterDirection.Input);
                // The key columns are read as BLOBs, and this sets how much LOB data is fetched
                // with each row.
                comm.InitialLOBFetchSize = 2048;
                reader = comm.ExecuteReader();
                // NULL columns become null, or 0 for numbers, so a row is never skipped for
                // missing values.
                while (reader.Read())
                {
                    Chunk.Metadata info = new Chunk.Metadata();
                    info.ChunkName = reader.IsDBNull(0) ? null : reader.GetString(0);
                    info.ShardKeyLow = reader.IsDBNull(1) ? null : reader.GetOracleBlob(1);
                    info.ShardKeyHigh = reader.IsDBNull(2) ? null : reader.GetOracleBlob(2);
                    info.GroupKeyLow = reader.IsDBNull(3) ? null : reader.GetOracleBlob(3);
                    info.GroupKeyHigh = reader.IsDBNull(4) ? null : reader.GetOracleBlob(4);
                    info.Priority = reader.IsDBNull(5) ? 0 : reader.GetInt32(5);
                    info.ChunkId = reader.IsDBNull(6) ? 0 : reader.GetInt32(6);
                    info.ShardName = reader.IsDBNull(7) ? null : reader.GetString(7);
                    info.ChunkUniqueId = reader.IsDBNull(8) ? 0 : reader.GetInt32(8);
                    // A NULL state becomes the ChunkStatus value 0.
                    info.Status = (ChunkStatus)(reader.IsDBNull(9) ? 0 : reader.GetInt32(9));

                    // GRP_ID exists only in the query for major version 23 and later. Older
                    // servers set GroupId to 0, so every row counts as GroupId 0 in
                    // BuildTopologyForInstance.
                    if (23 <= majorVersion)
                    {
                        info.GroupId = reader.IsDBNull(10) ? 0 : reader.GetInt32(10);
                    }
                    else
                    {
                        info.GroupId = 0;
                    }

                    metaList.Add(info);
                }
            }
            catch (System.InvalidOperationException)
            {

            }
            catch (System.Exception)
            {
            }
            finally
            {
                // The reader and command are disposed whether the query succeeded or not.
                if (reader != null)
                {
                    reader.Dispose();
                    reader = null;
                }
                if (comm != null)
                {
                    comm.Dispose();
                    comm = null;
                }
            }
            return metaList;
        }

        private void FetchShardingMetadata(OracleConnection conn, String serviceName)
        {
            // Does nothing once a sharding type other than NONE is loaded. ClearCache resets the
            // metadata, so the queries run again after a cache reset.
            if (shardingMetadata != null && ShardingType.NONE != shardingMetadata.ShardingType)
            {
                return;
            }

            String topSql = "" ;
            String subSql = "" ;
            int dbmajorVersion = int.Parse(conn.ServerVersion.Split('.')[0]);

            // Below major version 19 both queries read every row. From 19 on they filter by the
            // table family of the service through bind :1.
            if(19 > dbmajorVersion)
            {
            topSql =
                @"SELECT GROUP_TYPE, SHARD_TYPE 
                                FROM LOCAL_CHUNK_TYPES";

            subSql =
                @"SELECT SHARD_LEVEL, COL_IDX_IN_KEY, EFF_TYPE , CHARACTER_SET 
                                    FROM LOCAL_CHUNK_COLUMNS";

            }
            else
            {
                 topSql =
            "SELECT GROUP_TYPE, SHARD_TYPE FROM LOCAL_CHUNK_TYPES " +
            " WHERE TABFAM_ID=(SELECT TABFAM_ID " +
            "FROM LOCAL_TABLE_FAMILY_SERVICES WHERE SERVICE_NAME=:1)";

                subSql =
            "SELECT SHARD_LEVEL, COL_IDX_IN_KEY, EFF_TYPE, CHARACTER_SET FROM " +
            "LOCAL_CHUNK_COLUMNS WHERE TABFAM_ID=(SELECT TABFAM_ID FROM LOCAL_TABLE_FAMILY_SERVICES " +
            "WHERE SERVICE_NAME=:1)";
            }

            OracleCommand topComm = null;
            OracleDataReader topReader = null;
            OracleCommand subComm = null;
            OracleDataReader subReader = null;
            try
            {
                topComm = new OracleCommand(topSql, conn);
                topComm.BindByName = false;
                topComm.Parameters.Add("prmServiceName", OracleDbType.Varchar2, serviceName, ParameterDirection.Input);
                topReader = topComm.ExecuteReader();
                // Only the first type row is used. With no row, or when any query throws,
                // shardingMetadata keeps its previous value, because every exception is swallowed.
                if (topReader.Read())
                {
                    // A NULL type reads as "NONE". Enum.TryParse ignores case, and any text it
                    // cannot parse also becomes NONE.
                    String groupString = topReader.IsDBNull(0) ? "NONE" : topReader.GetString(0);
                    ShardingType superShardingType = ShardingType.NONE;
                    if (!Enum.TryParse<ShardingType>(groupString, true,out superShardingType))
                    {
                        superShardingType = ShardingType.NONE;
                    }
                    String shardString = topReader.IsDBNull(1) ? "NONE" : topReader.GetString(1);
                    ShardingType shardingType = ShardingType.NONE;

                    if (!Enum.TryParse<ShardingType>(shardString, true, out shardingType))
                    {
                        shardingType = ShardingType.NONE;
                    }

                    List<SubKeyMetadata> subMeta = new List<SubKeyMetadata>();
                    List<SubKeyMetadata> superMeta = new List<SubKeyMetadata>();

                    subComm = new OracleCommand(subSql, conn);
                    subComm.BindByName = false;
                    subComm.Parameters.Add("prmServiceName", OracleDbType.Varchar2, serviceName, ParameterDirection.Input);
                    subReader = subComm.ExecuteReader();
                    //SUPER SHARD
                    while (subReader.Read())
                    {
                        // The level, column index and external type columns are read without NULL
                        // checks. A NULL in any of them throws, and the catch below swallows it.
                        int level = subReader.GetInt32(0);
                        int number = subReader.GetInt32(1);
                        int externalType = subReader.GetInt32(2);
                        int characterSet = (subReader.IsDBNull(3)) ? 0 : subReader.GetInt32(3);

                        // Rows at SUPER_SHARDING_KEY_LEVEL go to the super key list, rows at
                        // SHARDING_KEY_LEVEL go to the sharding key list, and any other level is
                        // dropped.
                        SubKeyMetadata subKeymeta = new SubKeyMetadata(number,
                            OracleShardingKeyImpl.getExternalType(externalType), characterSet);
                        //SUPER SHARD KEY LEVEL
                        if (level == ShardingMetadata.SUPER_SHARDING_KEY_LEVEL)
                        {
                            superMeta.Add(subKeymeta);
                        }
                        //SHARD LEVEL
                        else if(level == ShardingMetadata.SHARDING_KEY_LEVEL)
                        {
                            subMeta.Add(subKeymeta);
                        }
                    }
                    // Both lists are sorted by SubKeyMetadata's own ordering before they are
                    // stored in the new metadata.
                    subMeta.Sort();
                    superMeta.Sort();
                    shardingMetadata = new ShardingMetadata(shardingType, 
                                                        superShardingType,
                                                        subMeta,
                                                        superMeta);
                }
            }
            catch (System.InvalidOperationException)
            {
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // All four objects are disposed in the finally block, including when the second
                // query never ran.
                if (topReader != null)
                {
                    topReader.Dispose();
                    topReader = null;
                }
                if (topComm != null)
                {
                    topComm.Dispose();
                    topComm = null;
                }
                if (subReader != null)
                {
                    subReader.Dispose();
                    subReader = null;
                }
                if (subComm != null)
                {
                    subComm.Dispose();
                    subComm = null;
                }
            }
        }
    }
}
