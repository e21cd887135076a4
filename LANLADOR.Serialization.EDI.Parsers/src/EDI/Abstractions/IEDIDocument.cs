using System;
using System.Collections.Generic;
using LANLADOR.Serialization.Abstractions;

namespace LANLADOR.Serialization.EDI.Abstractions
{
    /// <summary>
    /// An X12 document: a list of segments.
    /// </summary>
    public interface IEDIDocument : IDocument
    {
        /// <summary>
        /// Returns a copy of the segment list, so segments can be removed or swapped while it is
        /// walked.
        /// </summary>
        IList<IEDISegment> GetSegments();

        /// <summary>
        /// The first segment with that id whose sub-element values include all the given values;
        /// with no values given, the first segment with that id.
        /// </summary>
        IEDISegment FindSegmentBySubElementValues(string segmentId, StringComparison comparison, params string[] subElementValues);

        bool RemoveSegment(IEDISegment segment);

        bool SwapSegments(IEDISegment first, IEDISegment second);
    }
}
