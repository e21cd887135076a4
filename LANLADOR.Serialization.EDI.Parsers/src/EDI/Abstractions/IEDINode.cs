using System.Collections.Generic;
using LANLADOR.Formatting.Abstractions.Generic;

namespace LANLADOR.Serialization.EDI.Abstractions
{
    /// <summary>
    /// A value of an EDI document; its value formatters are applied when it is serialized.
    /// </summary>
    public interface IEDINode
    {
        string GetValue();

        string SetValue(string value);

        bool IsFormattable();

        IList<IValueFormatter<string>> GetValueFormatters();
    }

    /// <summary>
    /// A component of an element, the smallest value of a segment.
    /// </summary>
    public interface IEDISubElement : IEDINode
    {
    }

    /// <summary>
    /// A field of a segment after its id; its components are the sub-elements.
    /// </summary>
    public interface IEDIElement
    {
        IList<IEDISubElement> GetSubElements();

        bool RemoveSubElement(IEDISubElement subElement);
    }

    /// <summary>
    /// A segment: its id is the first field (such as "ST"), its elements are the fields after it.
    /// </summary>
    public interface IEDISegment
    {
        string GetId();

        IList<IEDIElement> GetElements();

        bool RemoveElement(IEDIElement element);
    }
}
