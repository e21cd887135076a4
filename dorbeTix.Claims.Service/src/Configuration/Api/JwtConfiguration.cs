/*
 * Registers JWT bearer authentication under the "Bearer" scheme and checks each token's issuer,
 * audience, lifetime and signature. The signing key is not fixed at startup. The resolver below
 * fetches the secret from IJwtSecretProvider on the first validation and keeps it in a captured
 * local for later tokens.
 */
using dorbeTix.Claims.Service.Security;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using System.Text;

namespace dorbeTix.Claims.Service.Configuration.Api;

public static class JwtConfiguration
{
    public static void ConfigureJwt(IServiceCollection services)
    {
        SymmetricSecurityKey securityKey = null;
        services.AddAuthentication("Bearer")
            .AddJwtBearer(options => 
            {
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = "dorbeTix",
                    ValidAudience = "dorbetix-public-api",
                    IssuerSigningKeyResolver = (token, securityToken, kid, validationParameters) =>
                    {
                        // Once a key has been built, later validations return it without asking
                        // the provider again.
                        if (securityKey != null)
                        {
                            return new List<SecurityKey> { securityKey };
                        }

                        // A scope is built from the registered services at validation time so the
                        // provider can be resolved inside this delegate. The async GetKey is
                        // waited on synchronously because the resolver must return the key list
                        // directly.
                        using (var scope = services.BuildServiceProvider().CreateScope())
                        {
                            var jwtSecretProvider = scope.ServiceProvider.GetRequiredService<IJwtSecretProvider>();
                            var secretString = jwtSecretProvider.GetKey().GetAwaiter().GetResult();

                            securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secretString));
                            return new List<SecurityKey> { securityKey };
                        }
                    }
                };
            });
    }
}
