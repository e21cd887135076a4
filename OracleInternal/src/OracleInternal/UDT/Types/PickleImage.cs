/*
 * Holds a pickled object image for the UDT readers: the abstract base keeps only the image length,
 * and the segment subclass adds the list of byte segments holding the image, which Initialize can
 * swap and Reset can clear so one instance is reused.
 */
namespace OracleInternal.UDT.Types
{
    using System;
    using System.Collections.Generic;

    internal abstract class PickleImage
    {
        // length of the pickled image
        protected int m_udtImageLen;

        internal abstract void Reset();

        protected PickleImage(int imageLen)
        {
            m_udtImageLen = imageLen;
        }
    }

    internal class PickleDataSegmentsImage : PickleImage
    {
        // the data segments holding the pickled image
        internal List<ArraySegment<byte>> m_dataSegments;

        internal PickleDataSegmentsImage(List<ArraySegment<byte>> dataSegments, int imageLen) : base(imageLen)
        {
            m_dataSegments = dataSegments;
        }

        internal void Initialize(List<ArraySegment<byte>> dataSegments, int imageLen)
        {
            m_dataSegments = dataSegments;
            m_udtImageLen = imageLen;
        }

        internal override void Reset()
        {
            m_dataSegments = null;
            m_udtImageLen = 0;
        }
    }
}
