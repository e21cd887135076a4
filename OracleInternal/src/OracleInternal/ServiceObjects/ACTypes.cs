/*
 * Holds the setting names, numeric codes and plain data holders used for failover and application
 * continuity. String constants name the AUTH_FAILOVER_* and session-state properties, and the
 * integer constants give their values. DBServiceProperties is a mutable bag of one service's
 * failover and replay settings. ConnectionCookie holds a server's protocol, character-set and
 * capability bytes. There is no behavior here; the fields are read and written by other code.
 */
using Oracle.ManagedDataAccess.Client;

namespace OracleInternal.ServiceObjects
{
	internal static class ACConstants
	{
		internal static string RECONNECT_DELAY_PROPERTY = "AUTH_FAILOVER_DELAY";

		internal static string RECONNECT_RETRIES_PROPERTY = "AUTH_FAILOVER_RETRIES";

		internal static string FAILOVER_TYPE_PROPERTY = "AUTH_FAILOVER_TYPE";

		/// <summary>
		/// Failover type codes 2, 4, 8 and 32 are each a distinct single bit.
		/// </summary>
		internal static int FAILOVER_TYPE_SESSION = 2;

		internal static int FAILOVER_TYPE_SELECT = 4;

		internal static int FAILOVER_TYPE_TRANSACTION = 8;

		internal static int FAILOVER_TYPE_AUTO = 32;

		internal static int SESSION_STATE_CONSISTENCY_STATIC = 16;

		internal static string SESSION_STATE_PROPERTY = "AUTH_SESSION_STATE_CONSISTENCY";

		internal static string FAILOVER_RESTORE_PROPERTY = "AUTH_FAILOVER_RESTORE";

		/// <summary>
		/// Restore levels are ordinal codes, not bit flags; LEVEL2 (3) sits above AUTO (2).
		/// </summary>
		internal static int FAILOVER_RESTORE_NONE = 0;

		internal static int FAILOVER_RESTORE_LEVEL1 = 1;

		internal static int FAILOVER_RESTORE_AUTO = 2;

		internal static int FAILOVER_RESTORE_LEVEL2 = 3;

		internal static string INITIATION_TIMEOUT_PROPERTY = "AUTH_FAILOVER_REPLAYTIMEOUT";

		public enum ReplayOperation
		{
			KPDSS_SESSSTATE_APPCONT_ENABLED = 1,
			/// <summary>
			/// Implicitly 2, so every member from 1 to 0x40 is one distinct bit.
			/// </summary>
			KPDSS_SESSSTATE_STATIC,
			KPDSS_SESSSTATE_REQUEST_BEGIN = 4,
			KPDSS_SESSSTATE_REQUEST_END = 8,
			KPDSS_SESSSTATE_NONREQUEST_CALL = 0x10,
			KPDSS_SESSSTATE_NO_OPEN_HANDLES = 0x20,
			KPDSS_SESSSTATE_EXPL_BOUND = 0x40
		}
	}
	internal class DBServiceProperties
	{
		internal OracleFailoverTypeInternal? m_failoverType;

		internal OracleFailoverRestoreInternal m_failoverRestore;

		internal OracleFailoverMethod m_failoverMethod;

		internal bool m_bACEnabled;

		internal bool m_bTAFEnabled;

		internal int m_reconnectDelay;

		internal int m_reconnectRetries;

		internal bool m_bAutoACEnabled;

		internal bool m_bTransactionReplayEnabled;

		internal bool m_bReplayInDynamicMode;

		/// <summary>
		/// Starts at 300 until a setting overwrites it.
		/// </summary>
		internal int m_replayInitiationTimeout = 300;

		internal string m_strACPropValues;
	}
	internal class ConnectionCookie
	{
		internal string m_cookieKey;

		internal byte m_serverProtocol;

		internal byte[] m_protocolServerString;

		internal short m_serverCharSet;

		internal byte m_serverFlags;

		internal short m_serverNCharSet;

		internal byte[] m_serverCompiletimeCapabilities;

		internal byte[] m_serverRuntimeCapabilities;
	}
}
