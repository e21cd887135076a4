/*
 * Defines error numbers for transaction replay and its request checks as public static ints. Most
 * values are literals. The NO_REPLAY and REPLAY_ERROR families are offsets from a base field, so
 * each family is a run of consecutive numbers.
 */
namespace OracleInternal.ServiceObjects
{
	internal static class ReplayDatabaseError
	{
		/// <summary>
		/// 25411 to 25415 are written out directly, not as offsets.
		/// </summary>
		public static int TXN_REPLAY_FAILED = 25411;

		public static int TXN_ACTIVE_AFTER_TAF_CALLBACK = 25414;

		public static int REPLAY_INITIATION_TIMEOUT = 25415;

		public static int REPLAY_DISABLED_BY_CALL = 25412;

		public static int REPLAY_DISABLED_BY_USER_REQ = 25413;

		public static int NO_REPLAY_NESTED_TOPLEVEL_CALL = 365;

		public static int REPLAY_ERROR_SET_CONTAINER = 366;

		public static int NO_REPLAY_INSUFFICIENT_MEMORY = 367;

		public static int GETLTXID_CALLED_IN_REPLAY_INIT_CALLBACK = 368;

		public static int NO_REPLAY_RECONNECT_AC_CHANGED = 369;

		/// <summary>
		/// Base of the NO_REPLAY run. For example, NO_REPLAY_RETRIES_EXCEEDED = 370 + 8 = 378, and
		/// NO_REPLAY_EMBEDDED_COMMIT = 370 + 16 = 386.
		/// </summary>
		public static int EOJ_NO_REPLAY = 370;

		/// <summary>
		/// Static initializers run in textual order, so the base must be declared above its
		/// offsets, or they would read 0.
		/// </summary>
		public static int NO_REPLAY_ACTIVE_TXN = EOJ_NO_REPLAY + 1;

		public static int NO_REPLAY_NONREPLAYABLE_CALL = EOJ_NO_REPLAY + 2;

		public static int NO_REPLAY_LAST_CALL_PLSQL = EOJ_NO_REPLAY + 3;

		public static int NO_REPLAY_TXN_MONITORING_FAILED = EOJ_NO_REPLAY + 4;

		public static int NO_REPLAY_BEGIN_REPLAY_FAILED = EOJ_NO_REPLAY + 5;

		public static int NO_REPLAY_END_REPLAY_FAILED = EOJ_NO_REPLAY + 6;

		public static int NO_REPLAY_INITIATION_TIMEOUT_EXCEEDED = EOJ_NO_REPLAY + 7;

		public static int NO_REPLAY_RETRIES_EXCEEDED = EOJ_NO_REPLAY + 8;

		public static int NO_REPLAY_INIT_CALLBACK_FAILURE = EOJ_NO_REPLAY + 9;

		public static int NO_REPLAY_ACTIVE_TXN_IN_INIT_CALLBACK = EOJ_NO_REPLAY + 10;

		public static int NO_REPLAY_AFTER_ENDREQUEST = EOJ_NO_REPLAY + 11;

		public static int NO_REPLAY_RECONNECT_RETRIES_EXCEEDED = EOJ_NO_REPLAY + 12;

		public static int NO_REPLAY_GET_REPLAY_CONTEXT_FAILED = EOJ_NO_REPLAY + 13;

		public static int NO_REPLAY_SERVER_CM_DISABLED = EOJ_NO_REPLAY + 14;

		public static int NO_REPLAY_PREPARE_REPLAY_FAILED = EOJ_NO_REPLAY + 15;

		public static int NO_REPLAY_EMBEDDED_COMMIT = EOJ_NO_REPLAY + 16;

		public static int NO_REPLAY_LOCAL_TXN_PROMOTED = EOJ_NO_REPLAY + 17;

		/// <summary>
		/// Base of the replay-error run. CHECKSUM_MISMATCH is 388 and ACTIVE_TXN is 390, which
		/// leads into the literal 391 below.
		/// </summary>
		public static int EOJ_REPLAY_ERROR = 387;

		public static int REPLAY_ERROR_CHECKSUM_MISMATCH = EOJ_REPLAY_ERROR + 1;

		public static int REPLAY_ERROR_ERRCODES_MESG_MISMATCH = EOJ_REPLAY_ERROR + 2;

		public static int REPLAY_ERROR_ACTIVE_TXN = EOJ_REPLAY_ERROR + 3;

		public static int BEGIN_REQUEST_CALLED_DURING_REQUEST = 391;

		public static int BEGIN_REQUEST_CALLED_WITH_OPEN_TXN = 392;

		public static int END_REQUEST_CALLED_WITH_OPEN_TXN = 393;

		public static int SVR_TOO_OLD_TO_SUPPORT_REPLAY = 394;

		public static int REPLAY_SUPPORT_UNAVAILABLE_IN_SVR = 395;

		public static int SVR_FAILOVER_TYPE_NOT_TRANSACTION = 396;

		public static int NO_REPLAY_CONCRETE_CLASSES = 397;

		public static int NO_REPLAY_SVR_NOREPLAY_FORCE = 398;

		public static int NO_REPLAY_SVR_DIRECTIVE_MISMATCH = 399;

		/// <summary>
		/// These last four values stand apart from the runs above.
		/// </summary>
		public static int SPECIAL_SVR_RECOVERABLE_ERROR = 603;

		public static int TXN_IN_READONLY_REPLAY_ERROR = 29791;

		public static int SET_CONTAINER_AFTER_PREPARE = 44787;

		public static int SVR_NO_REPLAY_ERROR_CODE = 45;
	}
}
