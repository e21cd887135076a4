/*
 * Holds a segment's id and its elements, and the id cannot change after construction. GetElements
 * returns a fresh list, so only RemoveElement alters the held ones. The copy constructor
 * deep-copies each element through EDIElement.
 */
using System.Collections.Generic;
using System.Linq;
using LANLADOR.Serialization.EDI.Abstractions;

namespace LANLADOR.Serialization.EDI.Parsers
{
    public class EDISegment : IEDISegment
    {
        private readonly string _id;
        private readonly List<IEDIElement> _elements;

        public EDISegment(string id, IEnumerable<IEDIElement> elements)
        {
            this._id = id;
            this._elements = new List<IEDIElement>(elements);
        }

        /// <summary>
        /// Copies the segment and each of its elements.
        /// </summary>
        public EDISegment(IEDISegment segment) : this(segment.GetId(), segment.GetElements().Select(x => new EDIElement(x)))
        {
        }

        public string GetId() => this._id;

        public IList<IEDIElement> GetElements() => this._elements.ToList();

        /// <summary>
        /// Returns false when the element is not in the segment.
        /// </summary>
        public bool RemoveElement(IEDIElement element) => this._elements.Remove(element);
    }
}
