/*
 * Tracks which database instances hold one chunk, with each instance's priority and status.
 * Priority and status are each kept in two synchronized maps, one from instance to value and one
 * from value to a bucket of instances, plus a set of all instances. AddInstance and RemoveInstance
 * update all five collections together. SetInstanceStatus changes only the two status maps. The
 * chunk Id is parsed from the numeric suffix of the name.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace OracleInternal.Sharding
{
	class Chunk
	{
		/// <summary>
		/// Plain holder of chunk attributes; nothing in this class reads or fills it.
		/// </summary>
		internal class Metadata
		{
			internal string ChunkName { get; set; }
			internal Stream ShardKeyLow { get; set; }
			internal Stream ShardKeyHigh { get; set; }
			internal Stream GroupKeyLow { get; set; }
			internal Stream GroupKeyHigh { get; set; }
			internal int Priority { get; set; }
			internal int ChunkId { get; set; }
			internal int ChunkUniqueId { get; set; }
			internal string ShardName { get; set; }
			internal ChunkStatus Status { get; set; }
			internal int GroupId { get; set; }
		}
		// Group priority by instances
		SortedDictionary<int, HashSet<string>> instancesByPriority = new SortedDictionary<int, HashSet<string>>();
		/// <summary>
		/// Reverse of instancesByPriority; each instance appears in exactly one priority bucket.
		/// </summary>
		SortedDictionary<string, int> priorityByInstances = new SortedDictionary<string, int>();

		// Group status by instances
		SortedDictionary<ChunkStatus, HashSet<string>> instancesByStatus = new SortedDictionary<ChunkStatus, HashSet<string>>();
		/// <summary>
		/// Reverse of instancesByStatus; each instance appears in exactly one status bucket.
		/// </summary>
		SortedDictionary<string, ChunkStatus> statusByInstances = new SortedDictionary<string, ChunkStatus>();

		HashSet<string> allInstances = new HashSet<string>();

		internal Chunk(string name)
		{
			Name = name;
			// Id falls back to 0 when the name has no parsable numeric suffix.
			int local_id = 0;
			if (GetIdFromName(name, out local_id))
			{
				Id = local_id;
			}
			else
			{
				Id = 0;
			}
			UniqueId = 0;
		}

		internal string Name { get; set; }
		internal string AbsoluteName
		{
			get
			{
				if (Name == null)
				{
					return Name;
				}
				// Cuts the name at the first hyphen, so "ck1-2" yields "ck1"; a name without a
				// hyphen is returned unchanged.
				int hyphenPos = Name.IndexOf("-");
				if (-1 != hyphenPos)
				{
					return Name.Substring(0, hyphenPos);
				}
				return Name;
			}
		}
		internal int Id { get; set; }
		internal int UniqueId { get; set; }
		
		internal HashSet<string> AllInstances
		{
			get
			{
				return allInstances;
			}
		}

		internal HashSet<string> HighestPriorityInstances
		{
			get
			{
				// SortedDictionary enumerates keys in ascending order, so the first bucket holds
				// the instances with the smallest priority number.
				if (instancesByPriority.Count > 0)
				{
					IEnumerator<KeyValuePair<int, HashSet<string>>> enumerator =
					  instancesByPriority.GetEnumerator();
					if (enumerator.MoveNext())
					{
						return enumerator.Current.Value;
					}
				}
				return new HashSet<string>();
			}
		}

		internal List<string> AllHighestPriorityInstances
		{
			get
			{
				List<string> result = new List<string>();
				// Flattens every bucket in ascending priority order, so the result contains all
				// instances, not only the top bucket.
				foreach (KeyValuePair<int, HashSet<string>> kvp in instancesByPriority)
				{
					result.AddRange(kvp.Value);
				}
				return result;
			}
		}

		internal bool HasInstance(string instance)
		{
			if (priorityByInstances.ContainsKey(instance))
			{
				return true;
			}
			return false;
		}

		internal int GetInstancePriority(string instance)
		{
			// Throws KeyNotFoundException for an instance that was never added; check HasInstance
			// first.
			return priorityByInstances[instance];
		}

		internal ChunkStatus GetInstanceStatus(string instance)
		{
			return statusByInstances[instance];
		}

		internal void SetInstanceStatus(string instance, ChunkStatus newStatus)
		{
			// For an instance not yet added, only the status maps gain an entry, and HasInstance
			// and AllInstances still do not report it.
			RemoveInstanceStatus(instance);
			AddInstanceStatus(instance, newStatus);
		}

		internal void AddInstance(string instance, int priority, ChunkStatus status)
		{
			// Removing first lets the Add calls below succeed on a re-add and keeps the instance
			// out of its old priority and status buckets.
			RemoveInstance(instance);

			HashSet<string> bucket = null;
			try
			{
				bucket = instancesByPriority[priority];
			}
			catch (KeyNotFoundException)
			{
				bucket = new HashSet<string>();
				instancesByPriority.Add(priority, bucket);
			}
			bucket.Add(instance);
			priorityByInstances.Add(instance, priority);

			try
			{
				bucket = instancesByStatus[status];
			}
			catch (KeyNotFoundException)
			{
				bucket = new HashSet<string>();
				instancesByStatus.Add(status, bucket);
			}
			bucket.Add(instance);
			statusByInstances.Add(instance, status);

			allInstances.Add(instance);

			return;
		}

		internal bool RemoveInstance(string instance)
		{
			int priority = 0;
			// Placeholder value; it is replaced by the lookup or the method returns early.
			ChunkStatus status = ChunkStatus.Up;
			try
			{
				priority = priorityByInstances[instance];
				status = statusByInstances[instance];
			}
			catch (KeyNotFoundException)
			{
				return false;
			}

			priorityByInstances.Remove(instance);
			statusByInstances.Remove(instance);

			try
			{
				HashSet<string> bucket = instancesByPriority[priority];
				bucket.Remove(instance);
				// Empty buckets are dropped so HighestPriorityInstances never returns an empty set
				// while other instances exist.
				if (bucket.Count == 0)
				{
					instancesByPriority.Remove(priority);
				}
			}
			catch (KeyNotFoundException)
			{ }

			try
			{
				HashSet<string> bucket = instancesByStatus[status];
				bucket.Remove(instance);
				if (bucket.Count == 0)
				{
					instancesByStatus.Remove(status);
				}
			}
			catch (KeyNotFoundException)
			{ }

			allInstances.Remove(instance);

			return true;
		}

		private void AddInstanceStatus(string instance, ChunkStatus status)
		{
			HashSet<string> bucket = null;
			try
			{
				bucket = instancesByStatus[status];
			}
			catch (KeyNotFoundException)
			{
				bucket = new HashSet<string>();
				instancesByStatus.Add(status, bucket);
			}
			bucket.Add(instance);
			statusByInstances.Add(instance, status);

			return;
		}

		private bool RemoveInstanceStatus(string instance)
		{
			ChunkStatus status = ChunkStatus.Up;
			try
			{
				status = statusByInstances[instance];
			}
			catch (KeyNotFoundException)
			{
				return false;
			}

			statusByInstances.Remove(instance);
			try
			{
				HashSet<string> bucket = instancesByStatus[status];
				bucket.Remove(instance);
				if (bucket.Count == 0)
				{
					instancesByStatus.Remove(status);
				}
			}
			catch (KeyNotFoundException)
			{ }

			return true;
		}

		internal static bool GetIdFromName(string name, out int id)
		{
			id = 0;
			if (String.IsNullOrWhiteSpace(name))
			{
				return false;
			}
			// The id is the text after the last underscore: "chunk_12" gives 12, while "chunk_"
			// and "chunk" give false.
			int numStartPos = name.LastIndexOf("_");
			if (-1 == numStartPos || numStartPos + 1 >= name.Length)
			{
				return false;
			}
			if (Int32.TryParse(name.Substring(numStartPos + 1), out id))
			{
				return true;
			}
			return false;
		}

		public override String ToString()
		{
			string localStatus = null;
			// Entries come out sorted by instance name, e.g. "Chunk = c_1, Instances = a Up b
			// Down".
			foreach (KeyValuePair<string, ChunkStatus> kvp in statusByInstances)
			{
				if (localStatus == null)
				{
					localStatus = kvp.Key + " " + kvp.Value.ToString();
				}
				else
				{
					localStatus = localStatus + " " + kvp.Key + " " + kvp.Value.ToString();
				}
			}
			if (localStatus == null)
			{
				localStatus = String.Empty;
			}
			return String.Format("Chunk = {0}, Instances = {1}", Name, localStatus);
		}
	}

}
