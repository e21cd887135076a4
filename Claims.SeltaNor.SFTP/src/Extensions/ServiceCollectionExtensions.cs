using Claims.SeltaNor.SFTP.Configuration;
using Claims.SeltaNor.SFTP.Factories;
using Claims.SeltaNor.SFTP.Helpers;
using Claims.SeltaNor.SFTP.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZALDEREN.ClaimLifecycle.Abstractions.Claims;

namespace Claims.SeltaNor.SFTP.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the SFTP plug-in as the IClaimsService. The host registers ISecretManagerAsync,
    /// which the plug-in asks first for the SFTP credentials.
    /// </summary>
    public static IServiceCollection AddSeltaNorClaimService(this IServiceCollection services)
    {
        services.AddSingleton<IConfigurator>(provider => new Configurator(provider.GetRequiredService<ILogger<Configurator>>()));
        services.AddSingleton<ClaimTypeResolver>();
        services.AddSingleton<DateTimeStampProvider>();
        services.AddSingleton<ClaimPathProvider>();
        services.AddSingleton<SftpClientFactory>();
        services.AddScoped<ISftpCredentialsProviderFactory, SftpCredentialsProviderFactory>();

        // A factory is needed because the service's constructor is internal.
        services.AddScoped<IClaimsService>(provider => new SftpClaimsService(
            provider.GetRequiredService<SftpClientFactory>(),
            provider.GetRequiredService<ILogger<SftpClaimsService>>(),
            provider.GetRequiredService<ClaimPathProvider>(),
            provider.GetRequiredService<IConfigurator>(),
            provider.GetRequiredService<ISftpCredentialsProviderFactory>()));

        return services;
    }
}
