/*
 * Starts the web host in three steps: register services and logging on the builder, build the app,
 * then set up the middleware pipeline and run. ConfigureBuilder must run before Build because
 * services cannot be added afterwards. ConfigureApp works on the built app because it reads
 * configuration from app.Services. Swagger is registered and served only in Development, and HSTS
 * and HTTPS redirection are turned on by the UseHSTS and UseHTTPS settings.
 */
namespace dorbeTix.Relay.Svc;

using dorbeTix.Relay.Svc.Contract;
using dorbeTix.Relay.Svc.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

/// <summary>
/// Defines the <see cref="Program" />.
/// </summary>
public class Program
{
    /// <summary>
    /// The Main.
    /// </summary>
    /// <param name="args">The args<see cref="string[]"/>.</param>
    /// <returns>The <see cref="Task"/>.</returns>
    public static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        var app = ConfigureBuilder(builder).Build();

        await ConfigureApp(app).RunAsync();
    }

    /// <summary>
    /// The ConfigureApp.
    /// </summary>
    /// <param name="app">The app<see cref="WebApplication"/>.</param>
    /// <returns>The <see cref="WebApplication"/>.</returns>
    private static WebApplication ConfigureApp(WebApplication app)
    {
        var configuration = app.Services.GetService<IConfiguration>()!;

        // GetValue<bool> yields false when a key is absent, so HSTS and HTTPS redirection stay off
        // unless the setting is true.
        var useHSTS = configuration.GetValue<bool>("UseHSTS");
        var useHTTPS = configuration.GetValue<bool>("UseHTTPS");

        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
            app.UseDeveloperExceptionPage();
        }
        else
        {
            // Outside Development, unhandled exceptions re-execute the request on the /Error path;
            // HSTS can only be enabled in this branch, never in Development.
            app.UseExceptionHandler("/Error");

            if (useHSTS)
            {
                app.UseHsts();
            }
        }

        if (useHTTPS)
        {
            app.UseHttpsRedirection();
        }

        app.UseAuthorization();
        app.MapControllers();

        return app;
    }

    /// <summary>
    /// The ConfigureBuilder.
    /// </summary>
    /// <param name="builder">The builder<see cref="WebApplicationBuilder"/>.</param>
    /// <returns>The <see cref="WebApplicationBuilder"/>.</returns>
    private static WebApplicationBuilder ConfigureBuilder(WebApplicationBuilder builder)
    {
        builder = ConfigureServices(builder);
        builder = ConfigureLogger(builder);

        return builder;
    }

    /// <summary>
    /// The ConfigureLogger.
    /// </summary>
    /// <param name="builder">The builder<see cref="WebApplicationBuilder"/>.</param>
    /// <returns>The <see cref="WebApplicationBuilder"/>.</returns>
    private static WebApplicationBuilder ConfigureLogger(WebApplicationBuilder builder)
    {
        var logger = new LoggerConfiguration()
                         .ReadFrom.Configuration(builder.Configuration)
                         .Enrich.FromLogContext()
                         .CreateLogger();

        // Default providers are removed and then console and Serilog are added, so each log entry
        // goes to both; Serilog sinks and levels are read from configuration.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        // With dispose set to false, the provider does not dispose the Serilog logger when it
        // shuts down.
        builder.Logging.AddSerilog(logger, dispose: false);

        return builder;
    }

    /// <summary>
    /// The ConfigureServices.
    /// </summary>
    /// <param name="builder">The builder<see cref="WebApplicationBuilder"/>.</param>
    /// <returns>The <see cref="WebApplicationBuilder"/>.</returns>
    private static WebApplicationBuilder ConfigureServices(WebApplicationBuilder builder)
    {
        // One EligibilityService instance serves all requests; it binds configuration on every
        // lookup instead of caching it.
        builder.Services.AddSingleton<IEligibilityContract, EligibilityService>();

        // Add services to the container.
        var mvcBuilder = builder.Services.AddControllers();

        // With these settings the controller route resolves as, for example,
        // api/1.0/eligibility/Lookup, and responses carry headers that list the supported
        // versions.
        builder.Services.AddApiVersioning(x =>
        {
            x.DefaultApiVersion = new Asp.Versioning.ApiVersion(majorVersion: 1, minorVersion: 0);
            x.AssumeDefaultVersionWhenUnspecified = true;
            x.ReportApiVersions = true;
        }).AddMvc();

        mvcBuilder.AddJsonOptions(options =>
        {
            // A null naming policy keeps C# property names as written, and properties whose value
            // is null are left out of the JSON output.
            options.JsonSerializerOptions.WriteIndented = true;
            options.JsonSerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            options.JsonSerializerOptions.PropertyNamingPolicy = null;
        });

        if (builder.Environment.IsDevelopment())
        {
            // Swagger generation is registered only here, which matches UseSwagger being called
            // only in Development.
            builder.Services.AddSwaggerGen();
        }

        return builder;
    }
}
