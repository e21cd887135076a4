/*
 * Turns an incoming EDI text into a lookup at a service provider and returns the provider's reply
 * as text. LookupAsync binds the WebAPI configuration section on each call, checks it, and picks
 * the provider entry named by ActiveServiceProvider; only SeltaNor is dispatched, to
 * DXCLookupAsync. That method parses the message, runs the Input formatters, sends the document
 * through the SOAP client when ActiveApi is SOAP_GEN, runs the Output formatters on the reply and
 * serializes the result. ApplyFormatters chains the configured formatters in order. The class
 * keeps only its logger and configuration, so one instance can serve every request.
 */
namespace dorbeTix.Relay.Svc.Services;

using LANLADOR.Serialization.Abstractions;
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;
using dorbeTix.Relay.Formatters.EDISchemaFormatter;
using dorbeTix.Relay.Formatters.XmlWrapFormatter;
using dorbeTix.Relay.Svc.Configuration;
using dorbeTix.Relay.Svc.Contract;
using dorbeTix.Relay.Svc.Validation;
using Endpoint.SeltaNor.SOAP.GEN;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

/// <summary>
/// Defines the <see cref="EligibilityService" />.
/// </summary>
internal sealed class EligibilityService : IEligibilityContract
{
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Non-generic logger passed on to each formatter and to the SOAP client, so their messages are
    /// logged under this class's category.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="EligibilityService"/> class.
    /// </summary>
    /// <param name="logger">The logger<see cref="ILogger{EligibilityService}"/>.</param>
    /// <param name="configuration">The configuration<see cref="IConfiguration"/>.</param>
    public EligibilityService(ILogger<EligibilityService> logger, IConfiguration configuration)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// The LookupAsync.
    /// </summary>
    /// <param name="message">The message<see cref="string"/>.</param>
    /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/>.</param>
    /// <returns>The <see cref="Task{string}"/>.</returns>
    /// <exception cref="InvalidConfigurationException">.</exception>
    public async Task<string> LookupAsync(string message, CancellationToken cancellationToken = default)
    {
        // A null message throws ArgumentNullException and an empty one throws ArgumentException;
        // the controller maps both to 400.
        ArgumentException.ThrowIfNullOrEmpty(message, nameof(message));

        _logger.LogInformation("Acquiring service provider configuration.");

        var options = new WebAPIOptions();
        // Binding is redone on each call, from keys such as
        // WebAPI:Eligibility:ActiveServiceProvider and WebAPI:Eligibility:ServiceProviders:0:Name;
        // an absent section leaves Eligibility null.
        _configuration.GetSection("WebAPI").Bind(options);

        if (options.Eligibility == null)
        {
            throw new InvalidConfigurationException(nameof(options.Eligibility), "Eligibility is not configured on appSettings.json");
        }

        if (string.IsNullOrEmpty(options.Eligibility.ActiveServiceProvider))
        {
            throw new InvalidConfigurationException(nameof(options.Eligibility.ActiveServiceProvider), "Active service provider is not set!");
        }

        if (options.Eligibility.ServiceProviders == null || options.Eligibility.ServiceProviders.Count <= 0)
        {
            throw new InvalidConfigurationException(nameof(options.Eligibility.ServiceProviders), "No service providers have been set.");
        }

        // Names match regardless of case and the first match wins: ActiveServiceProvider
        // "seltanor" selects an entry named "SeltaNor". When two entries share that name, only the
        // first one's ActiveApi and Formatters are used.
        var serviceProviderOptions = options.Eligibility.ServiceProviders.FirstOrDefault(x => x.Name.Equals(options.Eligibility.ActiveServiceProvider, StringComparison.OrdinalIgnoreCase))
                                        ?? throw new InvalidConfigurationException(ServiceProviderOptions.NODE, $"Could not find service provider named {options.Eligibility.ActiveServiceProvider}");

        // Dispatch uses the active name, not the matched entry, so a configured provider other
        // than SeltaNor ends in the exception below.
        if (options.Eligibility.ActiveServiceProvider.Equals(Define.SERVICE_PROVIDER_SELTANOR, StringComparison.OrdinalIgnoreCase))
        {
            return await DXCLookupAsync(message, serviceProviderOptions, cancellationToken);
        }

        throw new InvalidConfigurationException(nameof(options.Eligibility.ActiveServiceProvider), "Service provider not implemented!");
    }

    /// <summary>
    /// The ApplyFormatters.
    /// </summary>
    /// <param name="formattersOptions">The formattersOptions<see cref="IEnumerable{FormatterOptions}"/>.</param>
    /// <param name="document">The document<see cref="IDocument"/>.</param>
    /// <returns>The <see cref="IDocument"/>.</returns>
    private IDocument ApplyFormatters(IEnumerable<FormatterOptions> formattersOptions, IDocument document)
    {
        // Formatters run in the order they are configured, each one receiving the document
        // returned by the previous one.
        foreach (var options in formattersOptions)
        {
            // Entries without a Type are skipped, and so are Types matching neither name below;
            // the comparison is ordinal and case-sensitive.
            if (string.IsNullOrEmpty(options.Type))
            {
                continue;
            }

            if (options.Type.Equals("XmlEdiSchemaFormatter"))
            {
                // The schema formatter runs only while the current document is an IEDIDocument;
                // otherwise the entry is passed over and the document stays unchanged.
                if (document is IEDIDocument ediDocument)
                {
                    document = FormatWithXmlEdiSchemaFormatter(options, ediDocument);
                }
            }
            else if (options.Type.Equals("XmlWrapFormatter"))
            {
                // Wrapping accepts any document and replaces it with an XML document, which the
                // later entries receive.
                document = FormatWithXmlWrapFormatter(options, document);
            }
        }

        return document;
    }

    /// <summary>
    /// The FormatWithXmlEdiSchemaFormatter.
    /// </summary>
    /// <param name="options">The options<see cref="FormatterOptions"/>.</param>
    /// <param name="document">The document<see cref="IEDIDocument"/>.</param>
    /// <returns>The <see cref="IEDIDocument"/>.</returns>
    private IEDIDocument FormatWithXmlEdiSchemaFormatter(FormatterOptions options, IEDIDocument document)
    {
        var configuration = new Formatters.EDISchemaFormatter.Configuration(options);
        // A new configuration and formatter are built from the entry on each use, so nothing
        // carries over between requests.
        var formatter = new XmlTemplateFormatter(configuration, _logger);

        return formatter.Format(document);
    }

    /// <summary>
    /// The FormatWithXmlWrapFormatter.
    /// </summary>
    /// <param name="options">The options<see cref="FormatterOptions"/>.</param>
    /// <param name="document">The document<see cref="IDocument"/>.</param>
    /// <returns>The <see cref="LANLADOR.Serialization.XML.Abstractions.IXmlDocument"/>.</returns>
    private LANLADOR.Serialization.XML.Abstractions.IXmlDocument FormatWithXmlWrapFormatter(FormatterOptions options, IDocument document)
    {
        var configuration = new Formatters.XmlWrapFormatter.Configuration(options);
        var formatter = new Formatters.XmlWrapFormatter.Formatter(configuration, _logger);

        // A result that is not an IXmlDocument throws InvalidCastException, which the catch in the
        // calling Format*Document method turns into InvalidOperationException.
        return (LANLADOR.Serialization.XML.Abstractions.IXmlDocument)formatter.Format(document);
    }

    /// <summary>
    /// The DXCLookupAsync.
    /// </summary>
    /// <param name="message">The message<see cref="string"/>.</param>
    /// <param name="serviceProviderOptions">The serviceProviderOptions<see cref="ServiceProviderOptions"/>.</param>
    /// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/>.</param>
    /// <returns>The <see cref="Task{string}"/>.</returns>
    /// <exception cref="InvalidOperationException">.</exception>
    private async Task<string> DXCLookupAsync(string message, ServiceProviderOptions serviceProviderOptions, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Setting up SeltaNor as the Service Provider.");

        // Parse errors are not caught here, so they go straight to the controller's catch blocks.
        var document = await EDISerializer.Default.DeserializeAsync<IEDIDocument>(message, cancellationToken);
        // Input formatters must leave an IEDIDocument: if one returns another document type, this
        // cast throws InvalidCastException outside the formatting try block.
        document = (IEDIDocument)FormatInputDocument(document, serviceProviderOptions);

        IDocument responseDocument;
        // Only SOAP_GEN is supported, compared regardless of case; any other ActiveApi throws
        // InvalidOperationException, which the controller reports as a generic 500 problem.
        if (serviceProviderOptions.ActiveApi.Equals(Define.WEBAPI_TYPE_SOAP_GEN, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Connecting via SOAP API Client.");
            // A new SOAP client is created for each lookup.
            var service = new SOAPService(_logger);
            responseDocument = await service.LookupAsync(document, cancellationToken);
        }
        else
        {
            throw new InvalidOperationException("Active Api " + serviceProviderOptions.ActiveApi + " is not supported.");
        }

        // Output formatters apply to the provider's reply, not to the request.
        responseDocument = FormatOutputDocument(responseDocument, serviceProviderOptions);

        // The final document, after any output formatting, is serialized back to text for the HTTP
        // response.
        return responseDocument.AsString();
    }

    /// <summary>
    /// The FormatInputDocument.
    /// </summary>
    /// <param name="document">The document<see cref="IDocument"/>.</param>
    /// <param name="serviceProviderOptions">The serviceProviderOptions<see cref="ServiceProviderOptions"/>.</param>
    /// <returns>The <see cref="IDocument"/>.</returns>
    private IDocument FormatInputDocument(IDocument document, ServiceProviderOptions serviceProviderOptions)
    {
        try
        {
            _logger.LogInformation("Applying request formatters.");

            ArgumentNullException.ThrowIfNull(document, nameof(document));

            // When there are no provider options or no formatters at all, the document is returned
            // untouched.
            if (serviceProviderOptions == null || serviceProviderOptions.Formatters == null || serviceProviderOptions.Formatters.Length <= 0)
            {
                return document;
            }

            // Only entries that target Input are taken; the query is deferred, so Any and
            // ApplyFormatters each enumerate it.
            var formattersOptions = serviceProviderOptions.Formatters.Where(x => x.Target == FormatterOptions.FormatTarget.Input);
            if (!formattersOptions.Any())
            {
                return document;
            }

            document = ApplyFormatters(formattersOptions, document);

            // AsString serializes the whole document only to log it at debug level.
            _logger.LogDebug("Formatted message: {message}", document.AsString());

            return document;
        }
        catch (Exception ex)
        {
            // Any failure, including the null check above or an invalid cast, is logged by its
            // message only. It is replaced by an InvalidOperationException with no inner
            // exception, so the controller answers with a generic 500 problem.
            _logger.LogError("{exception}", ex.Message);

            throw new InvalidOperationException("An error occured while formatting the request message.");
        }
    }

    /// <summary>
    /// The FormatOutputDocument.
    /// </summary>
    /// <param name="document">The document<see cref="IDocument"/>.</param>
    /// <param name="serviceProviderOptions">The serviceProviderOptions<see cref="ServiceProviderOptions"/>.</param>
    /// <returns>The <see cref="IDocument"/>.</returns>
    private IDocument FormatOutputDocument(IDocument document, ServiceProviderOptions serviceProviderOptions)
    {
        try
        {
            _logger.LogInformation("Applying response formatters.");

            ArgumentNullException.ThrowIfNull(document, nameof(document));

            if (serviceProviderOptions == null || serviceProviderOptions.Formatters == null || serviceProviderOptions.Formatters.Length <= 0)
            {
                return document;
            }

            // Same flow as FormatInputDocument, but filtered to Output entries and applied to the
            // provider's reply.
            var formattersOptions = serviceProviderOptions.Formatters.Where(x => x.Target == FormatterOptions.FormatTarget.Output);
            if (!formattersOptions.Any())
            {
                return document;
            }

            document = ApplyFormatters(formattersOptions, document);

            _logger.LogDebug("Formatted response: {message}", document.AsString());

            return document;
        }
        catch (Exception ex)
        {
            _logger.LogError("{exception}", ex.Message);
            // Response formatting failures come out the same way as request ones, as an
            // InvalidOperationException without the original exception.
            throw new InvalidOperationException("An error occured while formatting the response message.");
        }
    }
}
