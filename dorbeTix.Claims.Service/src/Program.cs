/*
 * Builds and runs the claims web service. Registration comes first: the eligibility service,
 * key-file and secret lookups, a per-scope database built from a decrypted connection string, and
 * salted string encryption. Versioned controllers with JSON settings, logging and JWT
 * authentication follow. Several registrations chain from the connection string provider, which
 * reads a key file on disk: the database, the secret manager and, through the master key salt, the
 * encryptor and decryptor. After building, the request pipeline is arranged from the environment
 * and two configuration flags.
 */
using dorbeTix.Claims.Service.Configuration.Api;
using dorbeTix.Claims.Service.Contract;
using dorbeTix.Claims.Service.Security;
using dorbeTix.Claims.Service.Services;
using dorbeTix.Claims.Service.Util;
using Claims.SeltaNor.SFTP.Extensions;
using ZALDEREN.Security.SecretManagement.Database.Extensions;
using LANLADOR.Database.SQL.OracleManagedDataAccessCore;
using LANLADOR.Database.SQL.OracleManagedDataAccessCore.Configuration;
using LANLADOR.Database.SQL.Abstractions;
using LANLADOR.Security.Cryptography.Decryption.Basic;
using LANLADOR.Security.Cryptography.Encryption.Basic;
using LANLADOR.Security.Abstractions.Cryptography.Generic;
using Asp.Versioning;
using Serilog;
using System.Reflection;
using System.Text.Json.Serialization;

namespace dorbeTix.Claims.Service;

public class Program
{
    public static async Task Main ( string[] args )
    {
        var builder = WebApplication.CreateBuilder ( args );

        // Configure builder. This must be done before building the app.
        var app = ConfigureBuilder ( builder ).Build ();

        // Configure app.
        await ConfigureApp ( app ).RunAsync ();
    }

    private static WebApplication ConfigureApp ( WebApplication app )
    {
        // GetValue<bool> yields false for a missing key, so HSTS and HTTPS redirection stay off
        // unless the settings are explicitly true.
        var config = app.Services.GetService<IConfiguration> ()!;
        var useHSTS = config.GetValue<bool> ( "UseHSTS" );
        var useHTTPS = config.GetValue<bool> ( "UseHTTPS" );

        // Configure the HTTP request pipeline.
        if ( app.Environment.IsDevelopment () )
        {
            // Swagger services are only registered in development (see AddSwaggerGen in
            // ConfigureServices), so these middleware calls must stay under the same environment
            // check.
            app.UseSwagger ();
            app.UseSwaggerUI ();

            app.UseDeveloperExceptionPage ();
        } else
        {
            app.UseExceptionHandler ( "/Error" );

            if ( useHSTS )
                app.UseHsts ();
        }

        // Unlike HSTS, redirection applies in every environment whenever the flag is set.
        if ( useHTTPS )
            app.UseHttpsRedirection ();

        app.MapControllers ();

        app.UseAuthentication ();
        app.UseAuthorization ();

        return app;
    }

    private static WebApplicationBuilder ConfigureBuilder ( WebApplicationBuilder builder )
    {
        // Configure service definition.
        builder = ConfigureServices ( builder );

        // Configure logger.
        builder = ConfigureLogger ( builder );

        // Configure authentication.
        builder = ConfigureAuthentication ( builder );

        return builder;
    }

    private static WebApplicationBuilder ConfigureLogger ( WebApplicationBuilder builder )
    {
        // Serilog takes its sinks and levels from the application configuration and adds
        // properties pushed onto the log context to each event.
        var logger = new LoggerConfiguration ()
            .ReadFrom.Configuration ( builder.Configuration )
            .Enrich.FromLogContext ()
            .CreateLogger ();

        // Removing the default providers leaves exactly two: the console logger and the Serilog
        // logger built above.
        builder.Logging.ClearProviders ();
        builder.Logging.AddConsole ();
        builder.Logging.AddSerilog ( logger );

        return builder;
    }

    private static WebApplicationBuilder ConfigureServices ( WebApplicationBuilder builder )
    {
        // Singleton: one instance serves all requests, so it holds only the logger and
        // configuration and binds its settings on each call.
        builder.Services.AddSingleton<IEligibilityContract, EligibilityService> ();

        builder.Services.AddSingleton<KeyFileLoader> ();

        // Scoped: each request scope gets its own provider, and every GetConnectionString call
        // reads and decrypts the key file again.
        builder.Services.AddScoped<IConnectionStringProvider, PkFileConnectionStringFileProvider  > ();

        builder.Services.AddScoped<IJwtSecretProvider, DbJwtSecretProvider> ();

        // Each scope builds a fresh database object: the decrypted connection string is parsed
        // into a dictionary of its parts and handed to the configuration.
        builder.Services.AddScoped<DatabaseAsync> ( provider =>
        {
            var connectionStringProvider = provider.GetRequiredService<IConnectionStringProvider> ();
            var connectionString = connectionStringProvider.GetConnectionString ();

            var dbConfiguration = new DatabaseAsyncConfiguration ();
            var connectionDictionary = ConnectionObjectParser.ToConnectionDictionary ( connectionString );
            dbConfiguration.SetConnectionDictionary ( connectionDictionary );

            return new DatabaseAsync ( dbConfiguration );
        } );

        var executingAssemblyName = Assembly.GetExecutingAssembly ()?.GetName ()?.Name ?? "dorbeTix.Claims.Service";
        builder.Services.AddSecretManager ( executingAssemblyName, provider =>
        {
            var connectionStringProvider = provider.GetRequiredService<IConnectionStringProvider> ();
            return connectionStringProvider.GetConnectionString ();
        } );

        builder.Services.AddScoped<MasterKeyProvider> ();

        // DI factories are synchronous, so the async salt lookup is blocked on; each scope that
        // resolves a decryptor or encryptor repeats the secret-manager or key-file read.
        builder.Services.AddScoped<IDecryptor<string, string>, RawStringDecryptor> ( provider => 
        {
            var masterKeyProvider = provider.GetRequiredService<MasterKeyProvider> ();
            var salt = masterKeyProvider.GetMasterKeySaltAsync ().GetAwaiter ().GetResult();

            return new RawStringDecryptor { Salt = salt };
        } );

        builder.Services.AddScoped<IEncryptor<string, string>, StringEncryptor> ( provider => 
        {
            var masterKeyProvider = provider.GetRequiredService<MasterKeyProvider> ();
            var salt = masterKeyProvider.GetMasterKeySaltAsync ().GetAwaiter ().GetResult ();

            return new StringEncryptor { Salt = salt };
        } );

        builder.Services.AddSeltaNorClaimService ();

        var controllerBuilder = builder.Services.AddControllers ();
        // Requests that give no API version are served as 1.0, and responses report the supported
        // versions.
        builder.Services.AddApiVersioning ( x =>
        {
            x.DefaultApiVersion = new ApiVersion ( 1, 0 );
            x.AssumeDefaultVersionWhenUnspecified = true;
            x.ReportApiVersions = true;
        } ).AddMvc ();

        controllerBuilder.AddJsonOptions ( options =>
        {
            options.JsonSerializerOptions.WriteIndented = true;
            options.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            // A null naming policy keeps C# property names as written instead of camel-casing
            // them; null properties are left out of the output.
            options.JsonSerializerOptions.PropertyNamingPolicy = null;
        } );

        if ( builder.Environment.IsDevelopment () )
            builder.Services.AddSwaggerGen ();

        return builder;
    }

    private static WebApplicationBuilder ConfigureAuthentication ( WebApplicationBuilder builder )
    {
        // Authentication services are registered here through JwtConfiguration; the
        // UseAuthentication and UseAuthorization calls in ConfigureApp depend on them.
        JwtConfiguration.ConfigureJwt ( builder.Services );

        return builder;
    }
}
