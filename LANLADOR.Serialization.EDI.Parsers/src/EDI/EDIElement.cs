/*
 * Holds one element's sub-elements in a private list. GetSubElements returns a new list on each
 * call, so only RemoveSubElement changes the element. The copy constructor rebuilds each
 * sub-element as an EDISubElement.
 */
using System.Collections.Generic;
using System.Linq;
using LANLADOR.Serialization.EDI.Abstractions;

namespace LANLADOR.Serialization.EDI.Parsers
{
    public class EDIElement : IEDIElement
    {
        private readonly List<IEDISubElement> _subElements;

        public EDIElement(IEnumerable<IEDISubElement> subElements)
        {
            this._subElements = new List<IEDISubElement>(subElements);
        }

        /// <summary>
        /// Copies the element and each of its sub-elements.
        /// </summary>
        public EDIElement(IEDIElement element) : this(element.GetSubElements().Select(x => new EDISubElement(x)))
        {
        }

        public IList<IEDISubElement> GetSubElements() => this._subElements.ToList();

        /// <summary>
        /// Returns false when the sub-element is not held.
        /// </summary>
        public bool RemoveSubElement(IEDISubElement subElement) => this._subElements.Remove(subElement);
    }
}
