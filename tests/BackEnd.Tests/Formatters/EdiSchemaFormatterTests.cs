/*
 * Runs XmlTemplateFormatter over the sample 270, or over the 837, with a schema file from
 * Formatters/Schemas, and checks the rewritten segment text. Together the tests cover conditional
 * rules, numeric formatting, and the removal and swapping of segments with SE recounted.
 */
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter;
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;

namespace BackEnd.Tests.Formatters;

public class EdiSchemaFormatterTests
{
    /// <summary>
    /// Builds a formatter for one schema, parses the data file and returns the formatted document
    /// as text.
    /// </summary>
    private static async Task<string> FormatAsync(string schema, string data = "Data/eligibility-270.x12")
    {
        var formatter = new XmlTemplateFormatter(new Configuration { SchemaFile = TestData.PathOf("Formatters/Schemas/" + schema) });
        var document = await EDISerializer.Default.DeserializeAsync<IEDIDocument>(File.ReadAllText(TestData.PathOf(data)));
        return formatter.Format(document).AsString();
    }

    [Fact]
    public async Task A_rule_runs_only_on_segments_whose_conditions_all_pass()
    {
        var text = await FormatAsync("edi-conditions.xml");

        Assert.Contains("NM1*IL*1*ROE*JANE****MI*123456789~", text);
        Assert.Contains("NM1*PR*2*ACME INSURANCE*****PI*12345~", text);
        Assert.Contains("NM1*1P*1*SMITH*JOHN****XX*1234567893~", text);
        Assert.Contains("TRN*1*REF-93175-012547*9877281234~", text);
    }

    [Fact]
    public async Task A_numeric_format_formats_a_numeric_sub_element()
    {
        var text = await FormatAsync("edi-conditions.xml", "Data/claim-837-professional.x12");

        Assert.Contains("CLM*A1*100.00***11:B:1*Y*A*Y*Y~", text);
    }

    [Fact]
    public async Task Segments_elements_and_sub_elements_are_removed_or_swapped_and_SE_counts_the_rest()
    {
        var text = await FormatAsync("edi-structure.xml");

        // SE01 is 13 once the DTP segments are gone, so the count is expected to cover only the
        // segments that remain.
        Assert.Contains("HL*3*2*22*0~\nDMG*D8*19800101~\nNM1*IL*1*DOE*JANE****MI*123456789~\nTRN*1*93175-012547*9877281234~\nEQ*30^35~\nEQ**HC~\nSE*13*0001~", text);
        Assert.DoesNotContain("DTP", text);
    }
}
