/*
 * Posts eligibility forms to the Relay's lookup through one WebApplicationFactory shared by the
 * class. The Relay forwards the 270 to the SOAP fixture shared by the collection, and that
 * endpoint answers with a 271 built from the 270. Per-call settings are layered over
 * appsettings.json to add formatters, to name an unknown provider, or, with the fixture stopped,
 * to take the clearing house away.
 */
using System.Net;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace BackEnd.Tests.Relay;

[Collection(SeltaNorSoapFixture.Collection)]
public class EligibilityLookupTests : IClassFixture<WebApplicationFactory<dorbeTix.Relay.Svc.Program>>
{
    /// <summary>
    /// Configuration prefix of the first entry in the ServiceProviders array.
    /// </summary>
    private const string Provider = "WebAPI:Eligibility:ServiceProviders:0:";
    private readonly SeltaNorSoapFixture _soap;
    private readonly WebApplicationFactory<dorbeTix.Relay.Svc.Program> _relay;

    public EligibilityLookupTests(SeltaNorSoapFixture soap, WebApplicationFactory<dorbeTix.Relay.Svc.Program> relay)
    {
        _soap = soap;
        _relay = relay;
    }

    /// <summary>
    /// Posts the form to the Relay's lookup, with the settings given on top of its appsettings.json.
    /// </summary>
    private async Task<HttpResponseMessage> LookupAsync(IEnumerable<KeyValuePair<string, string>> form, Dictionary<string, string> settings = null)
    {
        // WithWebHostBuilder gives a separate host for each call, so one test's settings never
        // reach another test; the in-memory source is added last and so overrides
        // appsettings.json.
        var relay = _relay.WithWebHostBuilder(builder => builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(settings ?? [])));
        return await relay.CreateClient().PostAsync("api/1.0/eligibility/Lookup", new FormUrlEncodedContent(form));
    }

    private static KeyValuePair<string, string>[] Form270 => [new(TestData.Eligibility270, "")];

    [Fact]
    public async Task A_270_is_answered_with_the_271_of_the_clearing_house()
    {
        var response = await LookupAsync(Form270);

        var text = await response.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The 271 swaps the 270's ISA sender and receiver, so SELTANOR is now the sender and
        // SUBMITTER the receiver.
        Assert.StartsWith("ISA*00*          *00*          *ZZ*SELTANOR       *ZZ*SUBMITTER      *", text);
        // BHT01 0022 and BHT02 11 are fixed, and BHT03 is copied from the 270.
        Assert.Contains("ST*271*0001*005010X279A1~\nBHT*0022*11*10001234*", text);
        // The subscriber's TRN comes back with TRN01 set to 2, its first EQ01, 30^35, becomes the
        // EB's service types, and SE*11 counts the segments from ST through SE.
        Assert.Contains("HL*3*2*22*0~\nTRN*2*93175-012547*9877281234~\nNM1*IL*1*DOE*JANE****MI*123456789~\nEB*1**30^35~\nSE*11*0001~\nGE*1*1~\nIEA*1*000000001~", text);
    }

    [Fact]
    public async Task Input_formatters_change_what_is_sent_and_output_formatters_what_comes_back()
    {
        // Formatter 0 rewrites the 270 before it is sent; formatter 1 wraps the 271 that comes
        // back.
        var response = await LookupAsync(Form270, new()
        {
            [Provider + "Formatters:0:Type"] = "XmlEdiSchemaFormatter",
            [Provider + "Formatters:0:Target"] = "Input",
            [Provider + "Formatters:0:Properties:SchemaFile"] = TestData.PathOf("Relay/Schemas/relay-input.xml"),
            [Provider + "Formatters:1:Type"] = "XmlWrapFormatter",
            [Provider + "Formatters:1:Target"] = "Output",
            [Provider + "Formatters:1:Properties:SchemaFile"] = TestData.PathOf("Relay/Schemas/relay-output.xml"),
        });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var xml = XDocument.Parse(await response.Content.ReadAsStringAsync()).Root!;
        Assert.Equal("dorbeTix", xml.Attribute("Relay")!.Value);
        var payload = xml.Element("Payload")!.Value;
        // ROE and REF- come from the input schema; they appear here only because the SOAP endpoint
        // copies the rewritten 270 into its 271.
        Assert.Contains("TRN*2*REF-93175-012547*9877281234~\nNM1*IL*1*ROE*JANE****MI*123456789~\nEB*1**30^35~", payload);
    }

    [Fact]
    public async Task An_empty_form_is_a_bad_request()
    {
        var response = await LookupAsync([]);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task An_unknown_active_service_provider_is_a_server_problem()
    {
        // An unknown provider name is expected to give a 500 with a problem+json body.
        var response = await LookupAsync(Form270, new() { ["WebAPI:Eligibility:ActiveServiceProvider"] = "Nobody" });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("application/problem+json", response.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task With_the_clearing_house_down_the_answer_is_not_found()
    {
        // Stops the shared fixture; the finally block restarts it so that later tests in the
        // collection can reach it again.
        _soap.Stop();
        try
        {
            var response = await LookupAsync(Form270);

            // An unreachable clearing house is reported as 404.
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }
        finally
        {
            _soap.Start();
        }
    }
}
