namespace OracleInternal.Network
{
    using System.Threading;

    internal class TraceParameters
    {
        #region private fields

        // A static, unique id for all local connection ids.  Each local connection must have a locally unique ID.
        private static int m_localConnectionIdIdx = 0;

        // May be the server connection id. If not, the tracing uses the local connection unique id.
        private string m_connectionId;

        // The local id used by tracing.  Guaranteed to be unique in the app domain.
        private string m_localConnectionId;

        #endregion private fields

        #region public accessors

        internal string ConnectionId
        {
            get { return m_connectionId; }
            set { m_connectionId = value; }
        }

        internal string LocalConnectionId
        {
            get { return m_localConnectionId; }
        }

        #endregion public accessors

        #region internal methods

        /// <summary>
        /// The id is assigned only once; later calls keep the first one.
        /// </summary>
        internal void SetLocalConnectionId()
        {
            if (string.IsNullOrEmpty(m_localConnectionId))
            {
                // Interlocked gives each caller a distinct number across threads, e.g. the first
                // three connections get CID1, CID2 and CID3.
                int id = Interlocked.Increment(ref m_localConnectionIdIdx);
                m_localConnectionId = "CID" + id.ToString();
            }
        }

        #endregion internal methods
    }
}
