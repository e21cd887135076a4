using System.Xml.Linq;
using LANLADOR.Serialization.XML.Abstractions;

namespace LANLADOR.Serialization.XML.Microsoft
{
    /// <summary>
    /// An XML document held as an XDocument.
    /// </summary>
    public class XmlDocument : IXmlDocument
    {
        private readonly XDocument _document;

        public XmlDocument(XDocument document)
        {
            this._document = document;
        }

        public string AsString() => this._document.ToString();
    }
}
