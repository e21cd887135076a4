/*
 * Round-trips a sample 270 eligibility request through the default EDI serializer, finds segments
 * by sub-element values, edits and removes segments, and expects text that is not X12 to throw
 * FormatException.
 */
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;

namespace BackEnd.Tests.Serialization;

public class EdiSerializerTests
{
    [Fact]
    public async Task A_270_parses_into_segments_and_serializes_back_to_the_same_text()
    {
        var document = await EDISerializer.Default.DeserializeAsync<IEDIDocument>(TestData.Eligibility270);

        var segments = document.GetSegments();
        Assert.Equal(18, segments.Count);
        Assert.Equal("ISA", segments[0].GetId());
        // The lookup finds the segment whose first element repeats 30 and 35; the next one matches
        // the id in any case and finds the composite HC, 99213 in its second element.
        var repeated = document.FindSegmentBySubElementValues("EQ", StringComparison.Ordinal, "30", "35");
        Assert.Equal(["30", "35"], repeated.GetElements()[0].GetSubElements().Select(x => x.GetValue()));
        var composite = document.FindSegmentBySubElementValues("eq", StringComparison.OrdinalIgnoreCase, "99213");
        Assert.Equal(["HC", "99213"], composite.GetElements()[1].GetSubElements().Select(x => x.GetValue()));
        Assert.Equal("^", segments[0].GetElements()[10].GetSubElements().Single().GetValue());
        // AsString must reproduce the input exactly, terminators and line breaks included.
        Assert.Equal(TestData.Eligibility270, document.AsString());
    }

    [Fact]
    public async Task Changes_to_values_show_in_the_text()
    {
        var document = await EDISerializer.Default.DeserializeAsync<EDIDocument>(TestData.Eligibility270);
        var trn = document.FindSegmentBySubElementValues("TRN", StringComparison.Ordinal);

        trn.GetElements()[1].GetSubElements()[0].SetValue("CHANGED");
        document.RemoveSegment(document.FindSegmentBySubElementValues("DTP", StringComparison.Ordinal));

        // The edited TRN value shows in Serialize output, with segments still ending in a tilde
        // and a newline.
        Assert.Contains("TRN*1*CHANGED*9877281234~\nNM1", EDISerializer.Default.Serialize(document));
        Assert.DoesNotContain("DTP", document.AsString());
    }

    [Theory]
    [InlineData("{\"not\": \"x12\"}")]
    [InlineData("ISA*00*    *00*")]
    public async Task Text_that_is_not_X12_is_rejected(string text)
    {
        await Assert.ThrowsAsync<FormatException>(() => EDISerializer.Default.DeserializeAsync<IEDIDocument>(text));
    }
}
