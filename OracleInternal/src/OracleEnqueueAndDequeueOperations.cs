/*
 * Declares the delegate type for handlers that get a sender and an
 * OracleAQMessageAvailableEventArgs.
 */
using Oracle.ManagedDataAccess.Client;

internal delegate void OracleAQMessageAvailableEventHandler(object sender, OracleAQMessageAvailableEventArgs e);
