using System;

namespace OracleInternal.Common;

internal abstract class AbstractTokenAuthentication
{
  /// <summary>
  /// Static, so handlers stay subscribed across all instances until they remove themselves.
  /// </summary>
  internal static event EventHandler ClearTokenCacheEvent;

  #region Fields
  internal bool IsReadOnly { get; set; }
  #endregion Fields

  #region Constructors
  protected AbstractTokenAuthentication() { }
  #endregion Constructors

  #region Static Methods
  /// <summary>
  /// Causes the connection pool to clear all of the cached token values
  /// </summary>
  internal static void ClearTokenCache()
  {
    // Raised with a null sender; if nothing has subscribed, this does nothing.
    ClearTokenCacheEvent?.Invoke(null, EventArgs.Empty);
  }
  #endregion Static Methods
}
