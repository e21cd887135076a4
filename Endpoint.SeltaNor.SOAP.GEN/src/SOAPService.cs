/*
 * LookupAsync drives every step: it reads the settings again, decrypts the service id and password
 * from the key file, builds an XML envelope around the EDI text with the sender and receiver taken
 * from ISA, and posts it. The reply is then checked in order for transport failure, a SOAP fault,
 * and a non-OK status or empty Payload, each raising CommunicationException, before the Payload is
 * parsed as EDI. Instances hold only a logger, and the HTTP client and XML namespaces are static
 * and shared.
 */
using System.Globalization;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using LANLADOR.Path;
using LANLADOR.Security.Abstractions.Extensions;
using LANLADOR.Security.Cryptography.Decryption.Basic;
using LANLADOR.Security.Cryptography.Key;
using LANLADOR.Serialization.Abstractions;
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;
using Microsoft.Extensions.Logging;

namespace Endpoint.SeltaNor.SOAP.GEN
{
    /// <summary>
    /// Sends a 270 to the clearing house in a CAQH CORE real-time SOAP 1.2 envelope and returns the
    /// 271 that comes back in the response's Payload.
    /// </summary>
    public sealed class SOAPService
    {
        private const string PAYLOAD_TYPE = "X12_270_Request_005010X279A1";
        private const string CORE_RULE_VERSION = "2.2.0";
        /// <summary>
        /// The Type attribute of the WS-Security Password element, which marks the password as
        /// plain text rather than a digest.
        /// </summary>
        private const string PASSWORD_TEXT = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";
        private static readonly XNamespace s_soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace s_core = "http://www.caqh.org/SOAP/WSDL/CORERule2.2.0.xsd";
        private static readonly XNamespace s_wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        /// <summary>
        /// One client is shared by all instances and calls, so connections are reused rather than
        /// opened for each lookup.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient();

        private readonly ILogger _logger;

        public SOAPService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Posts the 270 and parses the 271 of the answer. An endpoint that cannot be reached, or
        /// that answers with a SOAP fault or without a payload, gives a CommunicationException.
        /// </summary>
        public async Task<IDocument> LookupAsync(IEDIDocument document, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(document);

            // The settings file is read on every call, so a changed file applies to the next lookup.
            var configuration = new Configurator(_logger).Configuration;
            // The credentials are decrypted before the envelope is built, because the envelope
            // carries them in its security header.
            var (serviceId, password) = await ReadCredentialsAsync(configuration.KeyFile, cancellationToken);
            var envelope = CreateEnvelope(document, serviceId, password);

            _logger?.LogInformation("Posting the eligibility request to {url}.", configuration.Url);

            // These are declared outside the try so that they outlive the response, which is
            // disposed as soon as its body has been read.
            HttpStatusCode statusCode;
            string responseText;
            try
            {
                // DisableFormatting sends the envelope without added whitespace, and
                // application/soap+xml is the SOAP 1.2 media type.
                using var content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/soap+xml");
                // Any status code returns normally here and is checked only after fault detection.
                // Cancellation and timeouts surface as TaskCanceledException, which the catch
                // below does not wrap.
                using var response = await s_httpClient.PostAsync(configuration.Url, content, cancellationToken);
                statusCode = response.StatusCode;
                responseText = await response.Content.ReadAsStringAsync(cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                throw new CommunicationException($"Could not reach the SOAP endpoint {configuration.Url}: {ex.Message}", ex);
            }

            // This stays null when the body is not XML. The null-conditional reads below then find
            // no fault and no payload, so the status check throws with the status code.
            XDocument responseXml = null;
            try
            {
                responseXml = XDocument.Parse(responseText);
            }
            catch (XmlException)
            {
                // A body that is not XML is reported below with the status code.
            }

            // A fault is reported whatever the status code, for example with a 500, and before the
            // generic check, so its reason text reaches the caller.
            var fault = responseXml?.Descendants(s_soap + "Fault").FirstOrDefault();
            if (fault != null)
            {
                // Only the first Text element is used, and a fault without one gives an empty
                // reason.
                throw new CommunicationException($"The SOAP endpoint answered with a fault: {fault.Descendants(s_soap + "Text").FirstOrDefault()?.Value}");
            }

            // The CORE envelope's fields are unqualified elements.
            var payload = responseXml?.Descendants("Payload").FirstOrDefault()?.Value;
            // A 200 status and a non-empty payload are both required; for example, a 200 with an
            // empty Payload element still throws.
            if (statusCode != HttpStatusCode.OK || string.IsNullOrEmpty(payload))
            {
                throw new CommunicationException($"The SOAP endpoint answered {(int)statusCode} without a payload.");
            }

            _logger?.LogInformation("The SOAP endpoint answered with a payload.");
            return await EDISerializer.Default.DeserializeAsync<IEDIDocument>(payload, cancellationToken);
        }

        /// <summary>
        /// The key file holds the service id and then the password, both encrypted with the salt on
        /// its second line.
        /// </summary>
        private static async Task<(string ServiceId, string Password)> ReadCredentialsAsync(string keyFilePath, CancellationToken cancellationToken)
        {
            var keyFile = new TextKeyFile();
            await keyFile.LoadAsync(Utils.FormatPath(keyFilePath), 1024, cancellationToken);

            var lines = keyFile.GetContent().ToArray();
            // Fewer than two lines means there is no password line. Any lines after the second are
            // ignored.
            if (lines.Length < 2)
            {
                throw new InvalidOperationException("The key file has no password.");
            }

            // One decryptor, salted with the key file's hash, decrypts both lines. The decryptor
            // and both results are disposed on return, after their plain text has been taken.
            using var decryptor = new StringDecryptor { Salt = keyFile.GetHash() };
            using var serviceId = await decryptor.DecryptAsync(lines[0], cancellationToken);
            using var password = await decryptor.DecryptAsync(lines[1], cancellationToken);

            return (serviceId.ToPlainText(), password.ToPlainText());
        }

        /// <summary>
        /// Puts a WS-Security username token in the header and the CORE request fields in the body,
        /// with the whole EDI text wrapped as CDATA in Payload.
        /// </summary>
        private static XDocument CreateEnvelope(IEDIDocument document, string serviceId, string password)
        {
            // ISA06 is the interchange sender and ISA08 the receiver.
            var isa = document.FindSegmentBySubElementValues("ISA", StringComparison.OrdinalIgnoreCase)
                      ?? throw new FormatException("The 270 has no ISA segment.");
            var isaElements = isa.GetElements();

            // PayloadID is a new GUID on every call. TimeStamp is UTC with a literal Z and is
            // formatted with the invariant culture, so the machine's locale does not change it.
            return new XDocument(
                new XElement(s_soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soapenv", s_soap),
                    new XAttribute(XNamespace.Xmlns + "cor", s_core),
                    new XElement(s_soap + "Header",
                        new XElement(s_wsse + "Security",
                            new XAttribute(XNamespace.Xmlns + "wsse", s_wsse),
                            new XAttribute(s_soap + "mustUnderstand", "true"),
                            new XElement(s_wsse + "UsernameToken",
                                new XElement(s_wsse + "Username", serviceId),
                                new XElement(s_wsse + "Password", new XAttribute("Type", PASSWORD_TEXT), password)))),
                    new XElement(s_soap + "Body",
                        new XElement(s_core + "COREEnvelopeRealTimeRequest",
                            new XElement("PayloadType", PAYLOAD_TYPE),
                            new XElement("ProcessingMode", "RealTime"),
                            new XElement("PayloadID", Guid.NewGuid().ToString()),
                            new XElement("TimeStamp", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                            new XElement("SenderID", GetValue(isaElements, 5)),
                            new XElement("ReceiverID", GetValue(isaElements, 7)),
                            new XElement("CORERuleVersion", CORE_RULE_VERSION),
                            new XElement("Payload", new XCData(document.AsString()))))));
        }

        /// <summary>
        /// Returns the trimmed value of the first sub-element at the index, or null when the index
        /// is past the end; for example, index 5 reads elements[5]. A null value becomes an empty
        /// SenderID or ReceiverID element rather than an error.
        /// </summary>
        private static string GetValue(IList<IEDIElement> elements, int index)
        {
            return index < elements.Count ? elements[index].GetSubElements().FirstOrDefault()?.GetValue()?.Trim() : null;
        }
    }
}
