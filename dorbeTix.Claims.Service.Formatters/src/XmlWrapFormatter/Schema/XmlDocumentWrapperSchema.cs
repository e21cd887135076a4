/*
 * Shape of the XML schema file: DataFormat is the format template that receives the document text,
 * and Postprocess lists the ordered steps.
 */
using dorbeTix.Claims.Service.Formatters.Model;

namespace dorbeTix.Claims.Service.Formatters.XmlWrapFormatter.Schema
{
    public class XmlDocumentWrapperSchema
    {
        public XmlDocumentWrapperSchema()
        {
        }

        public string? DataFormat { get; set; } = default!;
        public Function?[]? Postprocess { get; set; } = default!;
    }
}
