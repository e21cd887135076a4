#nullable enable

using System.Threading;

namespace OracleInternal.ConnectionPool
{
    /// <summary>
    /// Houses the state needed to wait on a specific ChunkUp event.
    /// </summary>
    internal class ChunkUpEventState
    {
        internal ManualResetEventSlim Event { get; set; }
        internal bool UpReceived { get; set; }
        internal bool DownReceived { get; set; }
        internal bool SplitPsetReceived { get; set; }
        internal bool NewPsetReceived { get; set; }
        // The name of the chunk from which this ChunkUP event is coming.
        internal string SourceChunkName { get; set; }

        internal ChunkUpEventState(string sourceChunkName)
        {
            // The event starts unsignaled, so waiters block until it is set.
            Event = new ManualResetEventSlim();
            UpReceived = false;
            DownReceived = false;
            SplitPsetReceived = false;
            NewPsetReceived = false;
            SourceChunkName = sourceChunkName;
        }
    }
}
