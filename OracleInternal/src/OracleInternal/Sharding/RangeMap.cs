/*
 * Stores sorted, possibly nested key ranges, each carrying a list of values, and answers which
 * values cover a key or an exact range. Two parallel lists hold the entries: rangeMapKeys keeps
 * each entry's floor in ascending order for BinarySearch, and rangeMapValues keeps the entry at
 * the same index, so every mutation must change both at the same position. Put compares a new
 * range with the entries it overlaps. It then adds a top-level entry, appends values, recurses
 * into a nested RangeMap, or moves the overlapping entries down into nested maps. Get, Replace and
 * Remove walk from FloorEntryIndex into NestedRanges recursively.
 */
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.Sharding
{
    /// <summary>
    /// Internal data structure holding shard topology.
    /// </summary>
    internal class RangeMap<K, V> where K : IComparable<K>
    {
        // Holds keys for all shards
        private List<K> rangeMapKeys = new List<K>();

        // Holds shard values in a shard triplet
        private List<RangeMapValue<K, V>> rangeMapValues = new List<RangeMapValue<K, V>>();

        internal RangeMap()
        {
        }

        /// <summary>
        /// Wraps the single value in a new list and defers to the list overload, so validation and
        /// placement are identical.
        /// </summary>
        internal void Put(K keyFloor, K keyCeiling, V value)
        {
            List<V> values = new List<V>();
            values.Add(value);
            Put(keyFloor, keyCeiling, values);
        }

        /// <summary>
        /// Places the range so that top-level entries never overlap: ranges that overlap existing
        /// ones are nested rather than split. A range covers keys from its floor up to but not
        /// including its ceiling, except that a floor equal to its ceiling is a one-key range.
        /// Throws ArgumentNullException for a null bound or list and ArgumentException when
        /// keyFloor is above keyCeiling.
        /// </summary>
        internal void Put(K keyFloor, K keyCeiling, List<V> values)
        {
            // Invalid cases
            if (null == keyFloor)
            {
                throw new ArgumentNullException("keyFloor", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));
            }

            if (null == keyCeiling)
            {
                throw new ArgumentNullException("keyCeiling", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));
            }

            if (null == values)
            {
                throw new ArgumentNullException("values", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));
            }

            if (keyFloor.CompareTo(keyCeiling) > 0)
            {
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));
            }

            // Each index is that of the entry with the greatest floor not above the bound, or -1
            // when every floor is above it.
            int floorEntryIndex = FloorEntryIndex(keyFloor);
            int floorEntryIndex2 = FloorEntryIndex(keyCeiling);

            if (floorEntryIndex2 != -1)
            { // non -inf entry index
                K v = rangeMapKeys[floorEntryIndex2];
                // An entry starting exactly at keyCeiling only touches the new range, so step back
                // to the previous entry. Example: with [10,20) and [20,30), Put(15,20) finds index
                // 1 for key 20 and drops to index 0, the [10,20) entry.
                if (v.CompareTo(keyCeiling) == 0)
                {// ceil belongs in a different range, since his ends exactly at ceil
                    floorEntryIndex2--;
                }
            }

            RangeMapValue<K, V> floorEntry = floorEntryIndex == -1 ? null : rangeMapValues[floorEntryIndex];
            RangeMapValue<K, V> ceilEntry = floorEntryIndex2 == -1 ? null : rangeMapValues[floorEntryIndex2];

            // Clean up submap between keyFloor and keyCeiling
            K start, end;
            if (floorEntryIndex != -1)
            {
                K v = floorEntry.KeyCeiling;
                // Widen start to the floor entry's own floor only when that entry reaches past
                // keyFloor. With [10,20) present, Put(20,30) keeps start at 20 because 20 is not
                // greater than 20, so adjacent ranges stay separate.
                start = v.CompareTo(keyFloor) > 0 ? floorEntry.KeyFloor : keyFloor;
            }
            else
            {
                start = keyFloor;
            }

            if (floorEntryIndex2 != -1)
            {
                K v = ceilEntry.KeyCeiling;
                // Widen end to the ceiling entry's ceiling when it reaches or passes keyCeiling,
                // so start..end spans every entry touching the new range.
                end = v.CompareTo(keyCeiling) >= 0 ? ceilEntry.KeyCeiling : keyCeiling;
            }
            else
            {
                end = keyCeiling;
            }

            // Sub map contains range map values that intersect keyFloor and keyCeiling, this
            // incluedes range values that intersect with the end points.
            List<RangeMapValue<K, V>> subMap = Submap(start, end);

            // Quick path:
            // No items in range map, add the range.
            if (subMap.Count == 0)
            {
                // Nothing overlaps the widened span, so it becomes a plain top-level entry.
                Insert(start, end, values);
                return;
            }
            // Quick path:
            // single item in range map, not nested
            if (isOneSameRange(subMap, keyFloor, keyCeiling))
            {
                // Identical bounds: the values join the existing entry's list instead of creating
                // a duplicate entry.
                subMap[0].Values.AddRange(values);
                return;
            }

            // Example: existing [10,20) and Put(12,15) give start=10 and end=20, and Submap
            // returns that one entry. Since 12>=10 and 15<20, the new range goes into the entry's
            // nested map.
            if (isOneLargerRange(subMap, keyFloor, keyCeiling))
            {
                // nest a new range
                RangeMapValue<K, V> existingMapValue = subMap[0];
                RangeMap<K, V> nestedRange = null;
                // Only the first nested map receives further nesting. It is created on first need,
                // and the recursive Put then resolves overlaps inside it.
                if (existingMapValue.NestedRanges.Count == 0)
                {
                    nestedRange = new RangeMap<K, V>();
                    existingMapValue.NestedRanges.Add(nestedRange);
                }
                else
                {
                    nestedRange = existingMapValue.NestedRanges[0];
                }

                nestedRange.Put(keyFloor, keyCeiling, values);
                return;
            }

            // The new range covers every overlapping entry, from the first floor to the last
            // ceiling. Those entries move, in order, into a fresh map nested under a new entry
            // spanning start..end that holds the values.
            if (isOneSmallerRange(subMap, keyFloor, keyCeiling))
            {
                RangeMap<K, V> oldRangeMap = new RangeMap<K, V>();

                // copy all entries in subMap into oldRangeMap
                oldRangeMap.AddRange(subMap);
                // remove all entries, copied from the rangeMap
                RemoveSubmap(subMap);

                List<RangeMap<K, V>> nestedRanges = new List<RangeMap<K, V>>();
                nestedRanges.Add(oldRangeMap);
                // This must follow RemoveSubmap. Insert ignores a floor that is already present,
                // and start may equal a floor just removed.
                Insert(start, end, nestedRanges, values);
                return;
            }

            // worst case 
            RangeMap<K, V> sMap = new RangeMap<K, V>();
            // Partial overlap: the overlapping entries move into one nested map and the new range
            // alone into another, both under a container entry spanning start..end.
            sMap.AddRange(subMap);
            RemoveSubmap(subMap);

            RangeMap<K, V> nRange = new RangeMap<K, V>();
            // Add appends without sorting, which is enough for a map holding one entry.
            nRange.Add(keyFloor, keyCeiling, values);

            List<RangeMap<K, V>> newlyNestedRanges = new List<RangeMap<K, V>>();
            newlyNestedRanges.Add(sMap);
            newlyNestedRanges.Add(nRange);

            // Insert with an empty list, there should be no values inside the range from keyFloor to keyCeiling,
            // the range is completely nested.
            Insert(start, end, newlyNestedRanges, new List<V>());
        }

        /// <summary>
        /// Takes the entry with the greatest floor not above key. It covers key when key is below
        /// its ceiling, or when it is a one-key range equal to key. Its values come first, followed
        /// by the values of each nested map that covers key. Returns null when no entry covers key.
        /// </summary>
        internal List<V> Get(K key)
        {
            RangeMapValue<K, V> entry = FloorEntry(key);

            if (entry != null)
            {
                K floor = entry.KeyFloor;
                RangeMapValue<K, V> e = entry;
                if ((floor.Equals(e.KeyCeiling) && key.Equals(floor))
                        || (key.CompareTo(e.KeyCeiling) < 0))
                {
                    if (e.NestedRanges.Count == 0)
                    {
                        // With no nesting the entry's own list is returned, so changes by the
                        // caller alter the map.
                        return e.Values;
                    }

                    // Merge values, return in order.
                    List<V> parentValues = new List<V>();
                    // With nesting, a new list is built in parent-then-child order. E.g. an entry
                    // [10,20) with value A and nested [12,15) with B gives A,B for key 13 but only
                    // A for key 16, since the child returns null there.
                    parentValues.AddRange(e.Values);
                    foreach (var child in e.NestedRanges)
                    {
                        List<V> childValues = child.Get(key);
                        if (childValues != null)
                        {
                            parentValues.AddRange(childValues);
                        }
                    }

                    return parentValues;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the value list stored for exactly [keyFloor, keyCeiling). At this level it returns
        /// the matching entry's own list. Otherwise it searches the nested maps of an enclosing
        /// entry and returns the first non-empty result, or null.
        /// </summary>
        internal List<V> Get(K keyFloor, K keyCeiling)
        {
            RangeMapValue<K, V> entry = FloorEntry(keyFloor);

            if (entry != null)
            {
                K floor = entry.KeyFloor;
                RangeMapValue<K, V> e = entry;
                if (floor.Equals(keyFloor))
                {
                    if (e.KeyCeiling.Equals(keyCeiling))
                    {
                        // The live list is returned, which Replace relies on to edit values in
                        // place.
                        return e.Values;
                    }
                }

                // Also reached when the floor matches but the ceiling differs.
                if (floor.CompareTo(keyFloor) <= 0)
                {
                    if (e.KeyCeiling.CompareTo(keyCeiling) >= 0)
                    {// keyfloor is within nested range
                        foreach (var child in e.NestedRanges)
                        {
                            // get from nested range
                            List<V> v = child.Get(keyFloor, keyCeiling);
                            if (v != null && v.Count > 0)
                            {
                                return v;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Swaps each element equal to oldValue for newValue directly inside the list returned by
        /// Get, so nothing is written back. Nothing happens when the exact range is not found.
        /// Equality uses values[i].Equals.
        /// </summary>
        internal void Replace(K keyFloor, K keyCeiling, V oldValue, V newValue)
        {
            List<V> values = Get(keyFloor, keyCeiling);
            if (values != null && values.Count > 0)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i].Equals(oldValue))
                    {
                        values.RemoveAt(i);
                        values.Insert(i, newValue);
                    }
                }
            }
        }

        /// <summary>
        /// Removes value from the entry stored for exactly [keyFloor, keyCeiling), or all its
        /// values when value is null, descending through enclosing entries. It then prunes whatever
        /// becomes empty.
        /// </summary>
        internal void Remove(K keyFloor, K keyCeiling, V value)
        {
            int entryIndex = FloorEntryIndex(keyFloor);
            RangeMapValue<K, V> entry = entryIndex == -1 ? null : rangeMapValues[entryIndex];
            if (entry != null)
            {
                K floor = entry.KeyFloor;
                RangeMapValue<K, V> e = entry;
                if (floor.CompareTo(keyFloor) <= 0)
                {
                    if (e.KeyCeiling.CompareTo(keyCeiling) >= 0)
                    {// floor is within nested range
                     // find from nested range
                        for (int i = 0; i < e.NestedRanges.Count;)
                        {
                            // i advances only when the child survives, because RemoveAt shifts the
                            // next child into slot i.
                            RangeMap<K, V> child = e.NestedRanges[i];
                            child.Remove(keyFloor, keyCeiling, value);
                            if (child.Count == 0)
                            {// nested range is empty, remove range
                                e.NestedRanges.RemoveAt(i);
                            }
                            else i++;
                        }
                    }
                }

                if (floor.Equals(keyFloor))
                {
                    if (e.KeyCeiling.Equals(keyCeiling))
                    {
                        if (value != null)
                        {
                            e.Values.Remove(value);
                        }
                        else
                        {
                            e.Values.Clear();
                        }

                        // An entry left without values is dropped if it has no nested maps, or
                        // replaced by the entries of its single nested map. With two or more
                        // nested maps it stays as an empty container.
                        if (e.Values.Count == 0)
                        {
                            if (e.NestedRanges.Count == 0)
                            { // remove this e
                                RemoveAt(entryIndex);
                            }
                            else if (1 == e.NestedRanges.Count)
                            {// bring up children to current level
                                RangeMap<K, V> child = e.NestedRanges[0];
                                RemoveAt(entryIndex);
                                // Children are inserted from last to first at the same index, so
                                // they end in ascending order. E.g. child entries [10,12) and
                                // [15,18) go in as [15,18), then [10,12) ahead of it.
                                for (int i = child.Count - 1; i >= 0; i--)
                                {
                                    rangeMapKeys.Insert(entryIndex, child.rangeMapKeys[i]);
                                    rangeMapValues.Insert(entryIndex, child.rangeMapValues[i]);
                                    // Each moved entry is also removed from the child, so the
                                    // child map ends empty.
                                    child.RemoveAt(i);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts top-level entries only; entries inside nested maps are not included.
        /// </summary>
        internal int Count
        {
            get
            {
                return rangeMapKeys.Count;
            }
        }

        internal void Add(K keyFloor, K keyCeiling, List<V> values)
        {
            Add(keyFloor, keyCeiling, new List<RangeMap<K, V>>(), values);
        }

        /// <summary>
        /// Appends at the end without searching, so callers must add entries in ascending floor
        /// order after any existing ones. The values list is copied.
        /// </summary>
        internal void Add(K keyFloor, K keyCeiling, List<RangeMap<K, V>> nestedRanges, List<V> values)
        {
            RangeMapValue<K, V> v = new RangeMapValue<K, V>(keyFloor, keyCeiling, nestedRanges, new List<V>(values));
            rangeMapKeys.Add(keyFloor);
            rangeMapValues.Add(v);
        }

        internal void Insert(K keyFloor, K keyCeiling, List<V> values)
        {
            Insert(keyFloor, keyCeiling, new List<RangeMap<K, V>>(), values);
        }

        internal void Insert(K keyFloor, K keyCeiling, List<RangeMap<K, V>> nestedRanges, List<V> values)
        {
            // Copies values, so later changes to the caller's list do not reach the entry.
            RangeMapValue<K, V> v = new RangeMapValue<K, V>(keyFloor, keyCeiling, nestedRanges, new List<V>(values));
            Insert(keyFloor, v);
        }

        internal void Insert(K key, RangeMapValue<K, V> value)
        {
            // Inserts key at an index, that intersperses the current collection, to keep it sorted.
            int floorEntryIndex = rangeMapKeys.BinarySearch(key);
            // A negative result is the complement of the insertion point that keeps keys
            // ascending. E.g. keys 10 and 30 with key 20 give ~1, so the entry goes in at index 1.
            // A floor already present is ignored: the old entry stays and the new one is dropped.
            if (floorEntryIndex < 0)
            {
                rangeMapKeys.Insert(~floorEntryIndex, key);
                rangeMapValues.Insert(~floorEntryIndex, value);
            }
        }

        /// <summary>
        /// Removes the entry whose floor equals key exactly; otherwise nothing changes.
        /// </summary>
        internal void Remove(K key)
        {
            int floorEntryIndex = rangeMapKeys.BinarySearch(key);
            if (floorEntryIndex >= 0)
            {
                rangeMapKeys.RemoveAt(floorEntryIndex);
                rangeMapValues.RemoveAt(floorEntryIndex);
            }
        }

        /// <summary>
        /// Appends entries as given without sorting; Put only calls it on fresh maps with the
        /// ordered output of Submap.
        /// </summary>
        internal void AddRange(List<RangeMapValue<K, V>> range)
        {
            foreach (RangeMapValue<K, V> rangeMapValue in range)
            {
                rangeMapKeys.Add(rangeMapValue.KeyFloor);
                rangeMapValues.Add(rangeMapValue);
            }
        }

        internal void RemoveRange(int index, int count)
        {
            rangeMapKeys.RemoveRange(index, count);
            rangeMapValues.RemoveRange(index, count);
        }

        internal void RemoveAt(int index)
        {
            rangeMapKeys.RemoveAt(index);
            rangeMapValues.RemoveAt(index);
        }

        internal void Clear()
        {
            rangeMapKeys.Clear();
            rangeMapValues.Clear();
        }

        /// <summary>
        /// Returns, in order, the entries whose floors lie from fromKey up to but excluding toKey.
        /// When both bounds are equal, toKey is included so a one-key span still finds its entry. A
        /// null bound leaves that side open.
        /// </summary>
        internal List<RangeMapValue<K, V>> Submap(K fromKey, K toKey)
        {
            List<RangeMapValue<K, V>> ret = new List<RangeMapValue<K, V>>();

            int q = 0;
            int r = Count - 1;
            int c = 0;
            if (fromKey != null)
            {
                c = rangeMapKeys.BinarySearch(fromKey);
                // q is the index of the first floor not below fromKey.
                q = (c >= 0) ? c : ~c;
            }

            if (toKey != null)
            {
                c = rangeMapKeys.BinarySearch(toKey);
                if ((fromKey != null) && (fromKey.CompareTo(toKey) == 0))
                {
                    r = (c >= 0) ? c : ~c - 1;
                }
                else
                {
                    // r is the last floor strictly below toKey. Example: floors 10, 20, 30 with
                    // Submap(10,20) give q=0 and r=0, while Submap(20,20) gives q=1 and r=1.
                    r = (c >= 0) ? c - 1 : ~c - 1;
                }
            }

            // When q exceeds r the loop adds nothing and an empty list is returned.
            for (int i = q; i <= r; i++)
            {
                ret.Add(rangeMapValues[i]);
            }

            return ret;
        }

        /// <summary>
        /// Removes subMap.Count consecutive entries starting at the first one's floor, so subMap
        /// must be a contiguous run as produced by Submap. A null or empty list, or a floor that is
        /// not found, leaves the map unchanged.
        /// </summary>
        internal void RemoveSubmap(List<RangeMapValue<K, V>> subMap)
        {
            if (null == subMap || 0 == subMap.Count)
            {
                return;
            }

            int key = rangeMapKeys.BinarySearch(subMap[0].KeyFloor);
            if (key >= 0)
            {
                RemoveRange(key, subMap.Count);
            }
        }

        /// <summary>
        /// True only when exactly one entry overlaps and its floor and ceiling both equal the new
        /// bounds.
        /// </summary>
        private bool isOneSameRange(List<RangeMapValue<K, V>> subMap, K keyFloor, K keyCeiling)
        {
            if (null == subMap)
                throw new ArgumentNullException("subMap", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (null == keyFloor)
                throw new ArgumentNullException("keyFloor", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (null == keyCeiling)
                throw new ArgumentNullException("keyCeiling", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (keyFloor.CompareTo(keyCeiling) > 0)
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (1 != subMap.Count)
                return false;

            // If there is a single item it may be a range in range, or a duplicte range.
            RangeMapValue<K, V> intersectedRange = subMap[0];
            if (intersectedRange.KeyFloor.CompareTo(keyFloor) == 0)
            {
                if (intersectedRange.KeyCeiling.CompareTo(keyCeiling) == 0)
                    return true;
            }
            return false;
        }

        private bool isOneLargerRange(List<RangeMapValue<K, V>> subMap, K keyFloor, K keyCeiling)
        {
            if (null == subMap)
                throw new ArgumentNullException("subMap", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (null == keyFloor)
                throw new ArgumentNullException("keyFloor", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (null == keyCeiling)
                throw new ArgumentNullException("keyCeiling", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (keyFloor.CompareTo(keyCeiling) > 0)
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (1 != subMap.Count)
                return false;

            RangeMapValue<K, V> intersectedRange = subMap[0];

            // True when the single entry encloses the new range and differs from it at one or both
            // bounds. E.g. [10,20) counts as larger against new [10,15) or [12,20), but not
            // against [10,20).
            if (((keyFloor.CompareTo(intersectedRange.KeyFloor) >= 0) && (keyCeiling.CompareTo(intersectedRange.KeyCeiling) < 0)) || ((keyFloor.CompareTo(intersectedRange.KeyFloor) > 0) && (keyCeiling.CompareTo(intersectedRange.KeyCeiling) <= 0)))
                return true;
            else
                return false;
        }

        private bool isOneSmallerRange(List<RangeMapValue<K, V>> subMap, K keyFloor, K keyCeiling)
        {
            if (null == subMap)
                throw new ArgumentNullException("subMap", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (null == keyFloor)
                throw new ArgumentNullException("keyFloor", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (null == keyCeiling)
                throw new ArgumentNullException("keyCeiling", OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            if (keyFloor.CompareTo(keyCeiling) > 0)
                throw new ArgumentException(OracleStringResourceManager.GetErrorMesg(ResourceStringConstants.SHARDING_INVALID_TOPOLOGY));

            // if no range overlaps, this isn't super.
            if (0 == subMap.Count)
                return false;

            RangeMapValue<K, V> first = subMap[0];
            RangeMapValue<K, V> last = subMap[subMap.Count - 1];

            // True when the new range starts at or before the first overlapping floor and ends at
            // or after the last ceiling, so it covers every overlapping entry.
            if (keyFloor.CompareTo(first.KeyFloor) <= 0)
            {
                if (keyCeiling.CompareTo(last.KeyCeiling) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the entry chosen by FloorEntryIndex, or null when no floor is at or below key.
        /// </summary>
        internal RangeMapValue<K, V> FloorEntry(K key)
        {
            int entryIndex = FloorEntryIndex(key);
            if (entryIndex != -1)
            {
                return rangeMapValues[entryIndex];
            }
            return null;
        }

        /// <summary>
        /// Gives the index of an exact floor match, else the greatest floor below key, or -1 when
        /// the map is empty or every floor is above key. E.g. floors 10 and 20 give 0 for key 15
        /// and -1 for key 5.
        /// </summary>
        internal int FloorEntryIndex(K key)
        {
            if (0 == Count)
                return -1;

            // A null comparer makes BinarySearch use the default comparer for K.
            int floorEntryIndex = rangeMapKeys.BinarySearch(key, null);
            if (floorEntryIndex >= 0)
                return floorEntryIndex;
            else
                return ~floorEntryIndex - 1;
        }
    }
}
