/*
 * Gives JSON columns their own accessor type. It passes every constructor argument unchanged to
 * TTCLobAccessor, so all fetch, define and bind behaviour is the LOB accessor's.
 */
using OracleInternal.Common;

namespace OracleInternal.TTC.Accessors
{
  internal class TTCJsonAccessor : TTCLobAccessor
  {
    internal TTCJsonAccessor(ColumnDescribeInfo colMetaData, MarshallingEngine marshallingEngine, bool bForBind, long internalInitialJSONFS, bool bDefineDone, bool bJSONArrayFetchRequired, int numRowsRequested)
            : base(colMetaData, marshallingEngine, bForBind, internalInitialJSONFS, bDefineDone, bJSONArrayFetchRequired, numRowsRequested)
    {

    }
  }
}
