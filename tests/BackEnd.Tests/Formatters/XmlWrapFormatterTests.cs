/*
 * Wraps the parsed sample 270 with the xml-wrap schema and checks the resulting XML. The checks
 * cover the Header's fixed values, the attributes that the postprocess steps add or remove, and
 * the Body's mode and payload.
 */
using System.Xml.Linq;
using dorbeTix.Claims.Service.Formatters.XmlWrapFormatter;
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;
using LANLADOR.Serialization.XML.Abstractions;

namespace BackEnd.Tests.Formatters;

public class XmlWrapFormatterTests
{
    [Fact]
    public async Task The_document_is_wrapped_and_each_postprocess_step_runs_when_its_conditions_pass()
    {
        var formatter = new Formatter(new Configuration { SchemaFile = TestData.PathOf("Formatters/Schemas/xml-wrap.xml") });
        var document = await EDISerializer.Default.DeserializeAsync<IEDIDocument>(TestData.Eligibility270);

        // The result must be an XML document, not EDI.
        var result = await formatter.FormatAsync(document);

        Assert.IsAssignableFrom<IXmlDocument>(result);
        var xml = XDocument.Parse(result.AsString());
        var header = xml.Root!.Element("Header")!;
        Assert.Equal("dorbeTix", header.Element("Sender")!.Value);
        Assert.Equal("5010", header.Attribute("version")!.Value);
        // "new" is present while "old" and "drop" are absent, which shows the steps whose
        // conditions passed and the ones that did not.
        Assert.Equal("1", header.Attribute("new")!.Value);
        Assert.Null(header.Attribute("old"));
        Assert.Null(header.Attribute("drop"));
        Assert.Equal("b", header.Attribute("val")!.Value);
        Assert.Equal("RealTime", xml.Root.Element("Body")!.Element("Mode")!.Value);
        // The payload is expected to hold the 270 text unchanged.
        Assert.Equal(TestData.Eligibility270, xml.Root.Element("Body")!.Element("Payload")!.Value);
    }
}
