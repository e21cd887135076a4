/*
 * Handles eligibility lookups. An EDI message is parsed, rewritten by the request formatters
 * configured for the active provider, sent through a SOAP client, rewritten by the response
 * formatters and returned as text. LookupAsync validates the WebAPI:Eligibility settings on every
 * call and chooses the provider, while DXCLookupAsync runs the pipeline. FormatInputDocument and
 * FormatOutputDocument pick formatters by target and hand them to ApplyFormatters, which
 * dispatches on each formatter's type. Apart from the logger and configuration the class keeps no
 * state, which lets Program register it as a singleton.
 */
using dorbeTix.Claims.Service.Configuration;
using dorbeTix.Claims.Service.Contract;
using dorbeTix.Claims.Service.Formatters;
using dorbeTix.Claims.Service.Formatters.EDISchemaFormatter;
using dorbeTix.Claims.Service.Formatters.XmlWrapFormatter;
using dorbeTix.Claims.Service.Validation;
using Endpoint.SeltaNor.SOAP.GEN;
using LANLADOR.Serialization.Abstractions;
using LANLADOR.Serialization.EDI.Abstractions;
using LANLADOR.Serialization.EDI.Parsers;
using LANLADOR.Serialization.XML.Abstractions;
using System.Threading.Tasks;
using ServiceProviderOptions = dorbeTix.Claims.Service.Configuration.ServiceProviderOptions;

namespace dorbeTix.Claims.Service.Services;

internal sealed class EligibilityService : IEligibilityContract
{
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;

    public EligibilityService ( ILogger<EligibilityService> logger, IConfiguration configuration )
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Performs a lookup operation.
    /// </summary>
    /// <param name="message">The message to be sent in the lookup request.</param>
    /// <returns>The response from the lookup operation.</returns>
    public async Task<string> LookupAsync ( string message, CancellationToken cancellationToken = default )
    {
        // ThrowIfNullOrEmpty throws ArgumentNullException for null and ArgumentException for an
        // empty string.
        if ( string.IsNullOrEmpty(message) )
            ArgumentException.ThrowIfNullOrEmpty ( message );

        _logger.LogInformation ( "Acquiring service provider configuration." );

        // Settings are bound afresh on every call rather than cached, so each lookup reads the
        // current configuration.
        var options = new WebAPIOptions ();
        _configuration.GetSection ( "WebAPI" ).Bind ( options );

        // Missing configuration is checked in order: the Eligibility section, the active provider
        // name, then the provider list. Each failure raises InvalidConfigurationException naming
        // the setting.
        if ( options.Eligibility == null )
            throw new InvalidConfigurationException ( "Eligibility", "Eligibility is not configured on appSettings.json" );

        if ( string.IsNullOrEmpty ( options.Eligibility.ActiveServiceProvider ) )
            throw new InvalidConfigurationException ( "ActiveServiceProvider", "Active service provider is not set!" );

        if ( options.Eligibility.ServiceProviders == null || options.Eligibility.ServiceProviders.Count <= 0 )
            throw new InvalidConfigurationException ( "ServiceProviders", "No service providers have been set." );

        // Retrieve service provider options from appsettings.json.
        var serviceProviderOptions = options.Eligibility.ServiceProviders.FirstOrDefault ( x => x.Name.Equals ( options.Eligibility.ActiveServiceProvider, StringComparison.OrdinalIgnoreCase ) )
                                     ?? throw new InvalidConfigurationException ( "ServiceProvider", $"Could not find service provider named {options.Eligibility.ActiveServiceProvider}" );

        // The provider is matched by name ignoring case, and the first match wins if names repeat.
        // Only one provider name has a code path here, so any other configured name passes the
        // lookup above and then fails below.
        if ( options.Eligibility.ActiveServiceProvider.Equals ( "SeltaNor", StringComparison.OrdinalIgnoreCase ) )
        {
            return await DXCLookupAsync ( message, serviceProviderOptions, cancellationToken );
        }

        throw new InvalidConfigurationException ( "ActiveServiceProvider", "Service provider not implemented!" );
    }

    /// <summary>
    /// Applies a set of formatters to the document.
    /// </summary>
    /// <param name="formattersOptions">The options for each formatter to apply.</param>
    /// <param name="document">The EDI document that will be formatted.</param>
    private IDocument ApplyFormatters ( IEnumerable<FormatterOptions> formattersOptions, IDocument document )
    {
        // Formatters run in configuration order, each receiving the previous one's output. A blank
        // Type is skipped and an unknown Type is ignored; type names are compared
        // case-sensitively.
        foreach ( var formatterOption in formattersOptions )
        {
            if ( string.IsNullOrEmpty(formatterOption.Type) )
                continue;

            if ( formatterOption.Type.Equals ( "XmlEdiSchemaFormatter" ) )
            {
                // The schema formatter only runs on EDI documents. If an earlier wrap formatter
                // already produced XML, this step is passed over without error, so the order in
                // the configuration matters.
                if ( document is IEDIDocument ediDoc )
                    document = FormatWithXmlEdiSchemaFormatter ( formatterOption, ediDoc );
            } else if ( formatterOption.Type.Equals ( "XmlWrapFormatter" ) )
            {
                document = FormatWithXmlWrapFormatter ( formatterOption, document );
            }
        }

        return document;
    }

    /// <summary>
    /// A new schema configuration and formatter are built from the options on every call; nothing
    /// is cached between lookups.
    /// </summary>
    private IEDIDocument FormatWithXmlEdiSchemaFormatter ( FormatterOptions options, IEDIDocument document )
    {
        var configuration = new Formatters.EDISchemaFormatter.Configuration ( options );
        var formatter = new XmlTemplateFormatter ( configuration, _logger );

        return formatter.Format ( document );
    }

    private IXmlDocument FormatWithXmlWrapFormatter ( FormatterOptions options, IDocument document )
    {
        var configuration = new Formatters.XmlWrapFormatter.Configuration ( options );
        var formatter = new Formatters.XmlWrapFormatter.Formatter ( configuration, _logger );

        // The cast throws InvalidCastException if the formatter returns anything other than an XML
        // document.
        return (IXmlDocument) formatter.Format ( document );
    }

    /// <summary>
    /// Performs a lookup operation using SeltaNor as the service provider.
    /// </summary>
    /// <param name="message">The message to be sent in the lookup request.</param>
    /// <param name="serviceProviderOptions">The options for the SeltaNor service provider.</param>
    /// <returns>The lookup response from SeltaNor.</returns>
    private async Task<string> DXCLookupAsync ( string message, ServiceProviderOptions serviceProviderOptions, CancellationToken cancellationToken = default )
    {
        // Input formatters must leave an EDI document, because their result is cast back to
        // IEDIDocument before sending; a request formatter that yields XML would make that cast
        // throw.
        _logger.LogInformation ( "Setting up SeltaNor as the Service Provider." );

        // Deserialize the message to make changes to it later on.
        var eligibilityDocument = await EDISerializer.Default.DeserializeAsync<IEDIDocument> ( message, cancellationToken );

        // Apply request formatters
        eligibilityDocument = (IEDIDocument) FormatInputDocument ( eligibilityDocument, serviceProviderOptions );

        //OUTBOUND PROCESS 
        IDocument document;

        // ActiveApi is compared ignoring case. Only the SOAP_GEN value is handled, and anything
        // else stops the lookup before any request is sent.
        if ( serviceProviderOptions.ActiveApi.Equals ( "SOAP_GEN", StringComparison.OrdinalIgnoreCase ) )
        {
            _logger.LogInformation ( "Connecting via SOAP API Client." );

            var soapService = new SOAPService ( _logger );
            document = await soapService.LookupAsync ( eligibilityDocument, cancellationToken );
        } else
        {
            throw new InvalidOperationException ( $"Active Api {serviceProviderOptions.ActiveApi} is not supported." );
        }

        // Apply response formatter
        document = FormatOutputDocument ( document, serviceProviderOptions );

        // The final document, formatted or not, is serialized back to a string for the caller.
        return document.AsString ();
    }

    private IDocument FormatInputDocument ( IDocument document, ServiceProviderOptions serviceProviderOptions )
    {
        try
        {
            _logger.LogInformation ( "Applying request formatters." );

            // The null check sits inside the try, so even a null document is reported as the
            // generic formatting error.
            ArgumentNullException.ThrowIfNull ( document );

            // Verify input formatter exists
            if ( serviceProviderOptions == null ||
                 serviceProviderOptions.Formatters == null ||
                 serviceProviderOptions.Formatters.Length == 0 )
            {
                // With no formatters configured, the parsed document is passed on unchanged.
                return document;
            }

            // Pick out input formatters
            var inputFormatters = serviceProviderOptions.Formatters.Where ( x => x.Target == FormatterOptions.FormatTarget.Input );

            // Verify input formatter exists
            if ( inputFormatters == null || !inputFormatters.Any () )
                return document;

            // Apply transformation schema to the document
            document = ApplyFormatters ( inputFormatters, document );
            _logger.LogDebug ( "Formatted message: {message}", document.AsString () );

            return document;
        } catch ( Exception ex )
        {
            // Only the exception message is logged, and the new exception carries no inner
            // exception, so callers see just the generic text; configuration errors raised by
            // formatters are wrapped the same way.
            _logger.LogError ( "{exception}", ex.Message );
            throw new InvalidOperationException ( "An error occured while formatting the request message." );
        }
    }

    /// <summary>
    /// Mirrors FormatInputDocument for response-side formatters. Here the result may be any
    /// document type, because it is only turned into a string afterwards.
    /// </summary>
    private IDocument FormatOutputDocument ( IDocument document, ServiceProviderOptions serviceProviderOptions )
    {
        try
        {
            _logger.LogInformation ( "Applying response formatters." );

            ArgumentNullException.ThrowIfNull ( document );

            // Verify output formatter exists
            if ( serviceProviderOptions == null ||
                 serviceProviderOptions.Formatters == null ||
                 serviceProviderOptions.Formatters.Length == 0 )
            {
                return document;
            }

            // Pick out output formatters
            var outputFormatters = serviceProviderOptions.Formatters.Where ( x => x.Target == FormatterOptions.FormatTarget.Output );

            // Verify output formatter exists
            if ( outputFormatters == null || !outputFormatters.Any () )
                return document;

            // Apply transformation schema to the document
            document = ApplyFormatters ( outputFormatters, document );
            _logger.LogDebug ( "Formatted response: {message}", document.AsString () );

            return document;
        } catch ( Exception ex )
        {
            // As on the request side, failures are logged by message and replaced with a generic
            // InvalidOperationException.
            _logger.LogError ( "{exception}", ex.Message );
            throw new InvalidOperationException ( "An error occured while formatting the response message." );
        }
    }
}
