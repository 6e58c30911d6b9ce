/*
 * Registers the Infrastructure implementations of the Application's service interfaces and, when
 * asked, JWT bearer validation. Stateless helpers such as hashing, token issuing, caching and the
 * notification log are singletons. The current-user service and the outside-service clients are
 * scoped. The Jwt section is bound as options for TokenService and read again below for
 * validation, so issuing and checking use the same issuer, audience and key.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications;
using BranoRel.Infrastructure.Identity;
using BranoRel.Infrastructure.Options;
using BranoRel.Infrastructure.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace BranoRel.Infrastructure.DependencyInjection;

public static class InfrastructureServiceExtensions
{
    /// <summary>
    /// Registers the Infrastructure implementations of the Application's service interfaces. A web
    /// host passes <paramref name="addJwtAuthentication"/> true to also validate the bearer tokens
    /// <see cref="TokenService"/> issues; a tool that only builds a container to seed (setup) passes false.
    /// </summary>
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration,
        bool addJwtAuthentication)
    {
        services.Configure<JwtOptions>(configuration.GetSection(JwtOptions.SectionName));
        services.AddHttpContextAccessor();
        // MemoryCacheService wraps this cache and must stay a singleton; a scoped instance would
        // lose the key list that RemoveByPrefixAsync searches at the end of each scope.
        services.AddMemoryCache();
        services.AddHttpClient();

        services.AddScoped<ICurrentUserService, CurrentUserService>();
        services.AddSingleton<IDateTimeProvider, DateTimeProvider>();
        services.AddSingleton<IPasswordHasher, BcryptPasswordHasher>();
        services.AddSingleton<ITokenService, TokenService>();
        services.AddSingleton<ICacheService, MemoryCacheService>();
        services.AddSingleton<ISystemNotificationBroadcaster, LoggingSystemNotificationBroadcaster>();
        // Built from the given configuration: the setup tool's container has no IConfiguration of its own.
        services.AddSingleton<IDataSafeStorage>(_ => new FileDataSafeStorage(configuration));
        services.AddSingleton<IWhatsAppDeliveryTracker>(_ => new WhatsAppDeliveryTracker());

        // Outside services: each client reads its address from the company record or its setting.
        services.AddScoped<IWhatsAppNotificationSender, MetaWhatsAppNotificationSender>();
        // One CompanyOtpSender per scope backs both interfaces below, so within a request
        // IOtpSender and ISmsTextSender resolve to the same instance.
        services.AddScoped<CompanyOtpSender>();
        services.AddScoped<IOtpSender>(sp => sp.GetRequiredService<CompanyOtpSender>());
        services.AddScoped<ISmsTextSender>(sp => sp.GetRequiredService<CompanyOtpSender>());
        services.AddScoped<IGspClient, SandboxGspClient>();
        // Built by hand so it gets the configuration passed to this method rather than one
        // resolved from the container.
        services.AddScoped<IRazorpayClient>(sp => new RazorpayClient(
            sp.GetRequiredService<IHttpClientFactory>(), configuration, sp.GetRequiredService<ILogger<RazorpayClient>>()));
        // A typed client is registered as transient and receives an HttpClient from the factory.
        services.AddHttpClient<IMarketConnectClient, MarketConnectClient>();
        services.AddScoped<ITallyClientService, TallyClientService>();
        services.AddScoped<ITallyXmlExportService, TallyXmlExportService>();

        if (addJwtAuthentication)
        {
            // A missing section yields a default JwtOptions rather than null.
            var jwt = configuration.GetSection(JwtOptions.SectionName).Get<JwtOptions>() ?? new JwtOptions();
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(options =>
                {
                    // ValidateLifetime checks the Expires that TokenService sets from
                    // AccessTokenExpirationMinutes.
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidIssuer = jwt.Issuer,
                        ValidateAudience = true,
                        ValidAudience = jwt.Audience,
                        ValidateIssuerSigningKey = true,
                        IssuerSigningKey = TokenService.SigningKey(jwt),
                        ValidateLifetime = true,
                    };
                });
        }

        return services;
    }
}
