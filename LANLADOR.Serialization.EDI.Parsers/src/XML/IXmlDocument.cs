using LANLADOR.Serialization.Abstractions;

namespace LANLADOR.Serialization.XML.Abstractions
{
    /// <summary>
    /// A document whose text is XML.
    /// </summary>
    public interface IXmlDocument : IDocument
    {
    }
}
