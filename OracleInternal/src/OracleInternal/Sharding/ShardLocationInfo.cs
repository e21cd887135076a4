/*
 * Holds plain data records for shard locations. InstanceInfo pairs an instance name with one
 * chunk's name, id, status and priority, and ChunkInfo groups a chunk name with a list of such
 * entries. Neither type validates, copies or sorts its values.
 */
using System.Collections.Generic;

namespace OracleInternal.Sharding
{
    class InstanceInfo
    {
        internal InstanceInfo(string instanceName, string chunkName, int chunkId, ChunkStatus chunkStatus, int chunkPriority)
        {
            this.InstanceName = instanceName;
            this.ChunkName = chunkName;
            this.ChunkId = chunkId;
            this.Status = chunkStatus;
            this.Priority = chunkPriority;
        }

        internal string InstanceName
        {
            get;
            set;
        }
        internal string ChunkName
        {
            get;
            set;
        }
        internal int ChunkId
        {
            get;
            set;
        }
        internal ChunkStatus Status
        {
            get;
            set;
        }
        internal int Priority
        {
            get;
            set;
        }
    }

    class ChunkInfo
    {
        /// <summary>
        /// The list is kept by reference as passed, so later changes the caller makes to it show
        /// through PriorityInstances; null is accepted.
        /// </summary>
        internal ChunkInfo(string chunkName, List<InstanceInfo> priorityInstances)
        {
            this.ChunkName = chunkName;
            this.PriorityInstances = priorityInstances;
        }

        internal List<InstanceInfo> PriorityInstances
        {
            get;
            set;
        }

        internal string ChunkName
        {
            get;
            set;
        }
    }
}
