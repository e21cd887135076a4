/*
 * Maps routing keys to chunks using four RangeMap stores, split by whether the sharding keys are
 * hash ranges or key ranges and by whether a super sharding key is present. The two super-key
 * stores are nested: an outer map keyed by super-key range holds an inner map per super range, and
 * every path reads or changes only the first inner map a lookup returns. Put, Replace and Remove
 * pick the store from the routing key's shape. The two Get overloads resolve either one key pair
 * or a whole hash range to chunks, with the hashing done by the shared ShardRoutingCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OracleInternal.Sharding
{
    class ShardingRangeMap
    {
        /// <summary>
        /// Supplies the ora hash of a single sharding key in Get, the value matched against the
        /// stored hash ranges.
        /// </summary>
        private ShardRoutingCache m_shardRoutingCache;
        /// <summary>
        /// Outer ranges are super sharding key ranges; each holds an inner map from a low..high ora
        /// hash span to chunks.
        /// </summary>
        private RangeMap<OracleShardingKeyImpl, RangeMap<long, Chunk>> hashRangeMap = new RangeMap<OracleShardingKeyImpl, RangeMap<long, Chunk>>();
        /// <summary>
        /// Hash spans used when the routing key has no super sharding key.
        /// </summary>
        private RangeMap<long, Chunk> defaultHashRangeMap = new RangeMap<long, Chunk>();
        /// <summary>
        /// Key-range counterpart of hashRangeMap; Get consults it only when it has entries.
        /// </summary>
        private RangeMap<OracleShardingKeyImpl, RangeMap<OracleShardingKeyImpl, Chunk>> rangeMap = new RangeMap<OracleShardingKeyImpl, RangeMap<OracleShardingKeyImpl, Chunk>>();
        /// <summary>
        /// Sharding key ranges to chunks when there is no super key; each key range of a routing
        /// key is stored separately.
        /// </summary>
        private RangeMap<OracleShardingKeyImpl, Chunk> defaultRangeMap = new RangeMap<OracleShardingKeyImpl, Chunk>();

        internal ShardingRangeMap(ShardRoutingCache shardRoutingCache)
        {
            m_shardRoutingCache = shardRoutingCache;
        }

        /// <summary>
        /// A hash-range key is stored by its KeyLow and KeyHigh ora hashes, either directly in
        /// defaultHashRangeMap or once under each of the routing key's super-key ranges.
        /// </summary>
        internal void Put(RoutingKey routingKey, Chunk chunk)
        {
            if (routingKey.ShardingKeys is HashRangeShardingKeys)
            {
                HashRangeShardingKeys hashRangeShardingKeys = routingKey.ShardingKeys as HashRangeShardingKeys;
                if (routingKey.SuperShardingKeys == null)
                {
                    defaultHashRangeMap.Put(hashRangeShardingKeys.KeyLow.ShardKeyOraHash, hashRangeShardingKeys.KeyHigh.ShardKeyOraHash, chunk);
                }
                else
                {
                    foreach (var item in routingKey.SuperShardingKeys.Keys)
                    {
                        // If no inner map is found for this super range, a new one is created and
                        // registered; otherwise the span is added to the first map found.
                        var ranges = hashRangeMap.Get(item.Item1, item.Item2);
                        if (ranges == null || ranges.Count == 0)
                        {
                            RangeMap<long, Chunk> hashMap = new RangeMap<long, Chunk>();
                            hashMap.Put(hashRangeShardingKeys.KeyLow.ShardKeyOraHash, hashRangeShardingKeys.KeyHigh.ShardKeyOraHash, chunk);
                            hashRangeMap.Put(item.Item1, item.Item2, hashMap);
                        }
                        else
                        {
                            ranges[0].Put(hashRangeShardingKeys.KeyLow.ShardKeyOraHash, hashRangeShardingKeys.KeyHigh.ShardKeyOraHash, chunk);
                        }
                    }
                }
            }
            else
            {
                if (routingKey.SuperShardingKeys == null)
                {
                    // Every key range maps to the same chunk.
                    foreach (var item in routingKey.ShardingKeys.Keys)
                    {
                        defaultRangeMap.Put(item.Item1, item.Item2, chunk);
                    }
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Which stores are searched depends on which are non-empty. An empty key-range store means
        /// only the hash store is used, and an empty hash store means only the key-range store is
        /// used. When both are filled, the results are concatenated with hash matches first, so a
        /// chunk found in both appears twice.
        /// </summary>
        internal List<Chunk> Get(OracleShardingKeyImpl superShardingKey, OracleShardingKeyImpl shardingKey)
        {
            if (OracleInternal.Common.ProviderConfig.m_bTraceLevelPrivate == true)
            {
                OracleInternal.Common.Trace.Write(OracleInternal.Common.OracleTraceLevel.Private,
                OracleInternal.Common.OracleTraceTag.Entry | OracleInternal.Common.OracleTraceTag.Sharding,
                OracleInternal.Common.OracleTraceClassName.ShardingRangeMap,
                OracleInternal.Common.OracleTraceFuncName.Get);
            }
            // Computed only on paths that read a hash store, because only those need the routing
            // cache.
            long shardKeyOraHash = 0;
            try
            {
                if (superShardingKey == null)
                {
                    // If both default stores are empty, this branch is taken and the hash store is
                    // searched. Likewise, if only hash ranges were Put, the key-range store is
                    // never touched.
                    if (defaultRangeMap.Count == 0)
                    {
                        shardKeyOraHash = m_shardRoutingCache.GetShardKeyOraHash(shardingKey);
                        return defaultHashRangeMap.Get(shardKeyOraHash);
                    }
                    else if (defaultHashRangeMap.Count == 0)
                    {
                        return defaultRangeMap.Get(shardingKey);
                    }
                    else
                    {
                        shardKeyOraHash = m_shardRoutingCache.GetShardKeyOraHash(shardingKey);
                        List<Chunk> hash = defaultHashRangeMap.Get(shardKeyOraHash);
                        List<Chunk> range = defaultRangeMap.Get(shardingKey);
                        var ret = new List<Chunk>();
                        ret.AddRange(hash);
                        ret.AddRange(range);
                        return ret;
                    }
                }
                else
                {
                    List<RangeMap<long, Chunk>> sharding_ranges_hash = null;
                    List<RangeMap<OracleShardingKeyImpl, Chunk>> sharding_ranges_range = null;
                    if (rangeMap.Count == 0)
                    {
                        sharding_ranges_hash = hashRangeMap.Get(superShardingKey);
                        if (sharding_ranges_hash == null || sharding_ranges_hash.Count == 0)
                        {
                            // Here a missing inner map yields null. The combined branch below
                            // instead substitutes an empty list, so callers can receive either.
                            return null;
                        }
                        else
                        {
                            shardKeyOraHash = m_shardRoutingCache.GetShardKeyOraHash(shardingKey);
                            // Only the first inner map found for the super key is searched.
                            return sharding_ranges_hash[0].Get(shardKeyOraHash);
                        }
                    }
                    else if (hashRangeMap.Count == 0)
                    {
                        sharding_ranges_range = rangeMap.Get(superShardingKey);
                        if (sharding_ranges_range == null || sharding_ranges_range.Count == 0)
                        {
                            return null;
                        }
                        else
                        {
                            return sharding_ranges_range[0].Get(shardingKey);
                        }
                    }
                    else
                    {
                        List<Chunk> sharding_chunks_hash = null;
                        sharding_ranges_hash = hashRangeMap.Get(superShardingKey);
                        if (sharding_ranges_hash == null || sharding_ranges_hash.Count == 0)
                        {
                            // A missing hash inner map contributes nothing rather than ending the
                            // lookup, so the key-range store can still supply chunks.
                            sharding_chunks_hash = new List<Chunk>();
                        }
                        else
                        {
                            shardKeyOraHash = m_shardRoutingCache.GetShardKeyOraHash(shardingKey);
                            sharding_chunks_hash = sharding_ranges_hash[0].Get(shardKeyOraHash);
                        }

                        List<Chunk> sharding_chunks_range = null;
                        sharding_ranges_range = rangeMap.Get(superShardingKey);
                        if (sharding_ranges_range == null || sharding_ranges_range.Count == 0)
                        {
                            sharding_chunks_range = new List<Chunk>();
                        }
                        else
                        {
                            sharding_chunks_range = sharding_ranges_range[0].Get(shardingKey);
                        }

                        var ret = new List<Chunk>();
                        ret.AddRange(sharding_chunks_hash);
                        ret.AddRange(sharding_chunks_range);
                        return ret;
                    }
                }
            }
            finally
            {
                // Inside finally, so the keys and the exit are traced on every return path and
                // also when a lookup throws.
                if (OracleInternal.Common.ProviderConfig.m_bTraceLevelPrivate == true)
                {
                    OracleInternal.Common.Trace.Write(OracleInternal.Common.OracleTraceLevel.Private,
                    OracleInternal.Common.OracleTraceTag.Sharding,
                    OracleInternal.Common.OracleTraceClassName.ShardingRangeMap,
                    OracleInternal.Common.OracleTraceFuncName.Get,
                    string.Format("Super Sharding Key = {0}, Sharding Key = {1}", (superShardingKey == null ? "<none>" : superShardingKey.ToString()), shardingKey.ToString()));
                }
                if (OracleInternal.Common.ProviderConfig.m_bTraceLevelPrivate == true)
                {
                    OracleInternal.Common.Trace.Write(OracleInternal.Common.OracleTraceLevel.Private,
                    OracleInternal.Common.OracleTraceTag.Exit | OracleInternal.Common.OracleTraceTag.Sharding,
                    OracleInternal.Common.OracleTraceClassName.ShardingRangeMap,
                    OracleInternal.Common.OracleTraceFuncName.Get);
                }
            }
        }

        /// <summary>
        /// Collects chunks whose stored spans match the routing key's hash span from KeyLow to
        /// KeyHigh. Without super keys, every match in defaultHashRangeMap is returned. With super
        /// keys, only chunks matched under every super-key range are kept. The HashSet drops
        /// repeated chunks, and an empty set means nothing matched.
        /// </summary>
        internal HashSet<Chunk> Get(RoutingKey routingKey)
        {
            HashSet<Chunk> chunks = new HashSet<Chunk>();
            if (routingKey.ShardingKeys is HashRangeShardingKeys)
            {
                HashRangeShardingKeys hashRangeShardingKeys = routingKey.ShardingKeys as HashRangeShardingKeys;
                if (routingKey.SuperShardingKeys == null)
                {
                    foreach (var item in defaultHashRangeMap.Get(hashRangeShardingKeys.KeyLow.ShardKeyOraHash, hashRangeShardingKeys.KeyHigh.ShardKeyOraHash))
                    {
                        chunks.Add(item);
                    }
                }
                else
                {
                    // Counts how many times each chunk was matched across the super-key ranges.
                    // Example: with two super-key ranges, a chunk found under both reaches 2 and
                    // is kept, while one found under only the first stays at 1 and is dropped.
                    Dictionary<Chunk, int> McList = new Dictionary<Chunk, int>();
                    foreach (var item in routingKey.SuperShardingKeys.Keys)
                    {
                        var ranges = hashRangeMap.Get(item.Item1, item.Item2);
                        // A super range with no inner map adds no counts, so no chunk can then
                        // reach the full count unless it is matched more than once elsewhere.
                        if (ranges != null && 0 < ranges.Count)
                        {
                            foreach (var mc in ranges[0].Get(hashRangeShardingKeys.KeyLow.ShardKeyOraHash, hashRangeShardingKeys.KeyHigh.ShardKeyOraHash))
                            {
                                if (McList.ContainsKey(mc))
                                {
                                    var count = McList[mc];
                                    McList[mc] = count + 1;
                                }
                                else
                                {
                                    McList.Add(mc, 1);
                                }
                            }
                            // The filter runs again after each super range. Adding an already
                            // qualified chunk to the HashSet has no effect, so it stays listed
                            // once.
                            var numShardingKeys = routingKey.SuperShardingKeys.Keys.Count;
                            foreach (var kv in McList)
                            {
                                if (kv.Value == numShardingKeys)
                                {
                                    chunks.Add(kv.Key);
                                }
                            }
                        }
                    }
                }
            }
            else if (routingKey.SuperShardingKeys == null)
            {
                throw new NotImplementedException();
            }
            else
            {
                throw new NotImplementedException();
            }

            return chunks;
        }

        /// <summary>
        /// For a hash-range key without super keys, defaultHashRangeMap swaps oldChunk for newChunk
        /// over the key's KeyLow..KeyHigh ora hash span.
        /// </summary>
        internal void Replace(RoutingKey routingKey, Chunk oldChunk, Chunk newChunk)
        {
            if (routingKey.ShardingKeys is HashRangeShardingKeys)
            {
                HashRangeShardingKeys hashRangeShardingKeys = routingKey.ShardingKeys as HashRangeShardingKeys;
                if (routingKey.SuperShardingKeys == null)
                {
                    defaultHashRangeMap.Replace(hashRangeShardingKeys.KeyLow.ShardKeyOraHash, hashRangeShardingKeys.KeyHigh.ShardKeyOraHash, oldChunk, newChunk);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            else
            {
                if (routingKey.SuperShardingKeys == null)
                {
                    throw new NotImplementedException();
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Undoes Put for a routing key of the same shape, removing the chunk from the same store
        /// or stores Put wrote to.
        /// </summary>
        internal void Remove(RoutingKey routingKey, Chunk chunk)
        {
            if (routingKey.ShardingKeys is HashRangeShardingKeys)
            {
                HashRangeShardingKeys hashRangeShardingKeys = routingKey.ShardingKeys as HashRangeShardingKeys;
                if (routingKey.SuperShardingKeys == null)
                {
                    defaultHashRangeMap.Remove(hashRangeShardingKeys.KeyLow.ShardKeyOraHash, hashRangeShardingKeys.KeyHigh.ShardKeyOraHash, chunk);
                }
                else
                {
                    foreach (var item in routingKey.SuperShardingKeys.Keys)
                    {
                        var ranges = hashRangeMap.Get(item.Item1, item.Item2);
                        if (ranges != null && 0 < ranges.Count)
                        {
                            // The chunk is removed under every super-key range of the routing key,
                            // mirroring how Put stored it under each one.
                            ranges[0].Remove(hashRangeShardingKeys.KeyLow.ShardKeyOraHash, hashRangeShardingKeys.KeyHigh.ShardKeyOraHash, chunk);
                            // An inner map left empty is dropped from the outer map. A later Put
                            // for this super range then creates a fresh one, and Get no longer
                            // finds an empty map for it.
                            if (ranges[0].Count == 0)
                            {
                                hashRangeMap.Remove(item.Item1, item.Item2, ranges[0]);
                            }
                        }
                    }
                }
            }
            else
            {
                if (routingKey.SuperShardingKeys == null)
                {
                    // Each key range is removed separately, matching how Put stored them one by
                    // one.
                    foreach (var item in routingKey.ShardingKeys.Keys)
                    {
                        defaultRangeMap.Remove(item.Item1, item.Item2, chunk);
                    }
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Empties all four stores but keeps the routing cache reference, so the same instance can
        /// be refilled with Put.
        /// </summary>
        internal void Clear()
        {
            hashRangeMap.Clear();
            defaultHashRangeMap.Clear();
            rangeMap.Clear();
            defaultRangeMap.Clear();
        }
    }
}
