/*
 * Wraps an XDocument in the project's own XmlDocument, not System.Xml's, without copying it, so
 * later changes to the XDocument show in its text. The async form only checks cancellation first
 * and then completes synchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LANLADOR.Serialization.XML.Microsoft
{
    /// <summary>
    /// Turns an XDocument into an <see cref="XmlDocument"/>.
    /// </summary>
    public sealed class XDocumentToXmlDocumentSerializer
    {
        public static XDocumentToXmlDocumentSerializer Default { get; } = new XDocumentToXmlDocumentSerializer();

        public XmlDocument Serialize(XDocument document) => new XmlDocument(document);

        public Task<XmlDocument> SerializeAsync(XDocument document, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(this.Serialize(document));
        }
    }
}
