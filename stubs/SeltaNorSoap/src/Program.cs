// A stand-in for the clearing house's SOAP endpoint, for local runs and tests only; it is not the
// clearing house. It takes a CAQH CORE real-time SOAP 1.2 request, checks the WS-Security
// UsernameToken against the --ServiceId and --Password it was started with and the PayloadType,
// and answers the posted 270 with a 271 built from it: active coverage for the subscriber.
//
//   dotnet run --project stubs/SeltaNorSoap -- --urls http://127.0.0.1:5080 --ServiceId ID --Password PASS
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;

XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
XNamespace core = "http://www.caqh.org/SOAP/WSDL/CORERule2.2.0.xsd";
XNamespace wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

var builder = WebApplication.CreateBuilder(args);
var serviceId = builder.Configuration["ServiceId"] ?? throw new ArgumentException("Start with --ServiceId ID --Password PASS.");
var password = builder.Configuration["Password"] ?? throw new ArgumentException("Start with --ServiceId ID --Password PASS.");
var app = builder.Build();

app.MapPost("/", async (HttpRequest request) =>
{
    XDocument envelope;
    try
    {
        envelope = await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted);
    }
    catch (XmlException)
    {
        return Fault("The request is not XML.");
    }

    var token = envelope.Descendants(wsse + "UsernameToken").FirstOrDefault();
    if (token?.Element(wsse + "Username")?.Value != serviceId || token.Element(wsse + "Password")?.Value != password)
    {
        return Fault("The UsernameToken was not accepted.");
    }

    var coreRequest = envelope.Descendants(core + "COREEnvelopeRealTimeRequest").FirstOrDefault();
    if (coreRequest?.Element("PayloadType")?.Value != "X12_270_Request_005010X279A1")
    {
        return Fault("The PayloadType is not X12_270_Request_005010X279A1.");
    }

    IEDIDocument eligibilityRequest;
    try
    {
        eligibilityRequest = await EDISerializer.Default.DeserializeAsync<IEDIDocument>(coreRequest.Element("Payload")?.Value);
    }
    catch (FormatException ex)
    {
        return Fault(ex.Message);
    }

    // One segment a line, as the 270s it answers usually are.
    var payload = new EDIDocument(Build271(eligibilityRequest)).AsString().Replace("~", "~\n");
    var response = new XElement(soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "soapenv", soap),
        new XAttribute(XNamespace.Xmlns + "cor", core),
        new XElement(soap + "Body",
            new XElement(core + "COREEnvelopeRealTimeResponse",
                new XElement("PayloadType", "X12_271_Response_005010X279A1"),
                new XElement("ProcessingMode", "RealTime"),
                new XElement("PayloadID", coreRequest.Element("PayloadID")?.Value),
                new XElement("TimeStamp", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                new XElement("SenderID", coreRequest.Element("ReceiverID")?.Value),
                new XElement("ReceiverID", coreRequest.Element("SenderID")?.Value),
                new XElement("CORERuleVersion", coreRequest.Element("CORERuleVersion")?.Value),
                new XElement("Payload", new XCData(payload)),
                new XElement("ErrorCode", "Success"),
                new XElement("ErrorMessage", "None"))));
    return Results.Text(response.ToString(), "application/soap+xml; charset=utf-8");
});

app.Run();

// A SOAP 1.2 fault for a request the client got wrong; the HTTP binding answers those with 400.
IResult Fault(string reason)
{
    var fault = new XElement(soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "soapenv", soap),
        new XElement(soap + "Body",
            new XElement(soap + "Fault",
                new XElement(soap + "Code", new XElement(soap + "Value", "soapenv:Sender")),
                new XElement(soap + "Reason", new XElement(soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason)))));
    return Results.Text(fault.ToString(), "application/soap+xml; charset=utf-8", statusCode: StatusCodes.Status400BadRequest);
}

// The 271 of the first transaction set of the 270: sender and receiver swapped, the 270's HL/NM1
// loops and the subscriber's TRN carried over, and an EB for active coverage under the subscriber.
static List<IEDISegment> Build271(IEDIDocument request)
{
    var segments = request.GetSegments();
    var isa = segments.First(x => x.GetId() == "ISA");
    var gs = segments.First(x => x.GetId() == "GS");
    var st = segments.First(x => x.GetId() == "ST");
    var bht = segments.First(x => x.GetId() == "BHT");
    var se = segments.First(x => x.GetId() == "SE");
    var now = DateTime.Now;

    var isaValues = isa.GetElements().Select(x => x.GetSubElements()[0].GetValue()).ToArray();
    (isaValues[4], isaValues[5], isaValues[6], isaValues[7]) = (isaValues[6], isaValues[7], isaValues[4], isaValues[5]);
    (isaValues[8], isaValues[9]) = (now.ToString("yyMMdd"), now.ToString("HHmm"));
    // The 271 is written with the default delimiters, so ISA11 and ISA16 name those.
    (isaValues[10], isaValues[15]) = ("^", ":");

    var response = new List<IEDISegment>
    {
        Segment("ISA", isaValues),
        Segment("GS", "HB", Value(gs, 2), Value(gs, 1), now.ToString("yyyyMMdd"), now.ToString("HHmm"), Value(gs, 5), Value(gs, 6), Value(gs, 7)),
        Segment("ST", "271", Value(st, 1), Value(st, 2)),
        Segment("BHT", "0022", "11", Value(bht, 2), now.ToString("yyyyMMdd"), now.ToString("HHmm")),
    };

    // HL03 22 is the subscriber level; its first EQ01 gives the service types of the coverage.
    string level = null;
    IEDIElement serviceTypes = null;
    var body = segments.Skip(segments.IndexOf(bht) + 1).Take(segments.IndexOf(se) - segments.IndexOf(bht) - 1);
    foreach (var segment in body)
    {
        switch (segment.GetId())
        {
            case "HL":
                AddCoverage();
                (level, serviceTypes) = (Value(segment, 2), null);
                response.Add(new EDISegment(segment));
                break;
            case "NM1":
                response.Add(new EDISegment(segment));
                break;
            case "TRN" when level == "22":
                // TRN01 2: a trace number referenced from the request.
                response.Add(new EDISegment("TRN", segment.GetElements().Skip(1).Select(x => new EDIElement(x)).Prepend(Element("2"))));
                break;
            case "EQ" when level == "22" && !string.IsNullOrEmpty(Value(segment, 0)):
                serviceTypes ??= segment.GetElements()[0];
                break;
        }
    }

    AddCoverage();
    // SE01 counts the segments from ST to SE; one transaction set in one group.
    response.Add(Segment("SE", (response.Count - 1).ToString(), Value(st, 1)));
    response.Add(Segment("GE", "1", Value(gs, 5)));
    response.Add(Segment("IEA", "1", isaValues[12]));
    return response;

    void AddCoverage()
    {
        if (level == "22")
        {
            response.Add(new EDISegment("EB", [Element("1"), Element(""), serviceTypes == null ? Element("30") : new EDIElement(serviceTypes)]));
        }
    }
}

static string Value(IEDISegment segment, int index) => segment.GetElements()[index].GetSubElements()[0].GetValue();

static EDIElement Element(string value) => new EDIElement([new EDISubElement(value)]);

static EDISegment Segment(string id, params string[] values) => new EDISegment(id, values.Select(Element));
