/*
 * Defines two counter kinds: a running count, or a rate per second.
 */
using OracleInternal.ConnectionPool;
using OracleInternal.ServiceObjects;
using OracleInternal.SqlAndPlsqlParser;

namespace Oracle.ManagedDataAccess.Client
{
  enum CounterType
  {
    Counts = 0,
    RatePerSecond = 1,
  }
}
