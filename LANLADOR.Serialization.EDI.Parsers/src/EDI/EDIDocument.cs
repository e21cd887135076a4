/*
 * Holds a document's segments in a private list that callers only see through copies, so every
 * change to the list goes through RemoveSegment or SwapSegments. The copy constructor deep-copies
 * each segment through EDISegment, and keeps the delimiters only when the source is an
 * EDIDocument. AsString hands the document to EDISerializer.Default, which writes it with these
 * delimiters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANLADOR.Serialization.EDI.Abstractions;

namespace LANLADOR.Serialization.EDI.Parsers
{
    /// <summary>
    /// An X12 document with the delimiters it was read with, which are used again to write it.
    /// </summary>
    public class EDIDocument : IEDIDocument
    {
        private readonly List<IEDISegment> _segments;

        public EDIDocument(IEnumerable<IEDISegment> segments)
        {
            // The sequence is copied into a new list, so later changes to the caller's collection
            // do not reach the document.
            this._segments = new List<IEDISegment>(segments);
        }

        /// <summary>
        /// Copies the document and each of its segments; an EDIDocument also gives its delimiters.
        /// </summary>
        public EDIDocument(IEDIDocument document) : this(document.GetSegments().Select(x => new EDISegment(x)))
        {
            // Any other IEDIDocument has no delimiters to give, so the copy writes with the
            // defaults '*', ':', '^' and '~' and no line break.
            if (document is EDIDocument ediDocument)
            {
                this.ElementSeparator = ediDocument.ElementSeparator;
                this.ComponentSeparator = ediDocument.ComponentSeparator;
                this.RepetitionSeparator = ediDocument.RepetitionSeparator;
                this.SegmentTerminator = ediDocument.SegmentTerminator;
                this.LineBreak = ediDocument.LineBreak;
            }
        }

        internal char ElementSeparator { get; set; } = '*';
        internal char ComponentSeparator { get; set; } = ':';
        internal char? RepetitionSeparator { get; set; } = '^';
        internal char SegmentTerminator { get; set; } = '~';

        /// <summary>
        /// The line break that followed each segment terminator in the text read, if any.
        /// </summary>
        internal string LineBreak { get; set; } = string.Empty;

        public string AsString() => EDISerializer.Default.Serialize(this);

        public IList<IEDISegment> GetSegments() => this._segments.ToList();

        public IEDISegment FindSegmentBySubElementValues(string segmentId, StringComparison comparison, params string[] subElementValues)
        {
            // The values may sit in different elements: ("A", "B") matches a segment with "A" in
            // its first element and "B" in its third. An empty array makes All true, so only the
            // id is compared.
            return this._segments.FirstOrDefault(segment =>
                segment.GetId().Equals(segmentId, comparison) &&
                subElementValues.All(value => segment.GetElements()
                    .SelectMany(element => element.GetSubElements())
                    .Any(subElement => string.Equals(subElement.GetValue(), value, comparison))));
        }

        public bool RemoveSegment(IEDISegment segment) => this._segments.Remove(segment);

        public bool SwapSegments(IEDISegment first, IEDISegment second)
        {
            var firstIndex = this._segments.IndexOf(first);
            var secondIndex = this._segments.IndexOf(second);
            if (firstIndex < 0 || secondIndex < 0)
            {
                return false;
            }

            this._segments[firstIndex] = second;
            this._segments[secondIndex] = first;
            return true;
        }
    }
}
