/*
 * Accessor for vector columns, built on the JSON accessor, that keeps one VectorImageReader. The
 * first GetImageReader call creates it over the given bytes, and later calls reinitialize it with
 * new bytes and length. Each call therefore reuses the reader returned by the previous call.
 */
using OracleInternal.Common;
using OracleInternal.Vector;

namespace OracleInternal.TTC.Accessors
{
  internal class TTCVectorAccessor : TTCJsonAccessor
  {
    VectorImageReader m_imageReader;

    internal TTCVectorAccessor(ColumnDescribeInfo colMetadata, MarshallingEngine marshallingEngine,
      bool bForBind, long internalInitialJSONFS, bool bDefineDone, bool bJSONArrayFetchRequired, int numRowsRequested) :
        base(colMetadata, marshallingEngine, bForBind, internalInitialJSONFS, bDefineDone, bJSONArrayFetchRequired, numRowsRequested)
    {

    }

    internal VectorImageReader GetImageReader(byte[] vectorImage)
    {
      // A null vectorImage throws here, since its Length is read.
      if (m_imageReader == null)
      {
        m_imageReader = new VectorImageReader(vectorImage, vectorImage.Length);
      }
      else
      {
        m_imageReader.Initialize(vectorImage, (long)vectorImage.Length);
      }

      return m_imageReader;
    }
  } // end of class
}
