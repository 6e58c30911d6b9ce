using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Asp.Versioning;
using BranoRel.Api.Authorization;
using BranoRel.Api.Controllers;
using BranoRel.Api.Middleware;
using BranoRel.Api.Mobile;
using BranoRel.Api.Services;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.DependencyInjection;
using BranoRel.Application.Features.CustomerSharing;
using BranoRel.Infrastructure.DependencyInjection;
using BranoRel.Persistence.DependencyInjection;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Json;
using Microsoft.AspNetCore.Authorization;

namespace BranoRel.Api.Extensions;

/// <summary>
/// The service registrations and the request pipeline of the ERP API, shared by every host that serves
/// it (the desktop's embedded host calls both).
/// </summary>
public static class ApiCoreExtensions
{
    /// <summary>The CORS policy the pipeline applies.</summary>
    public const string CorsPolicy = "ElraTroApi";

    public static IServiceCollection AddElraTroApiCore(
        this IServiceCollection services,
        IConfiguration configuration,
        IWebHostEnvironment environment,
        bool useProductionCors)
    {
        services.AddApplication();
        services.AddPersistence(configuration);
        services.AddInfrastructure(configuration, addJwtAuthentication: true);

        // The same JSON rules as the desktop client's ErpJson: camelCase, enums as names, flexible dictionaries.
        // Nullable reference types are on for the build; a non-nullable string of a posted record is
        // not thereby required (the records' own validators say what is).
        services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
            .AddApplicationPart(typeof(BaseApiController).Assembly)
            .AddJsonOptions(options =>
            {
                options.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
                options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
                options.JsonSerializerOptions.Converters.Add(new FlexibleDictionaryStringConverter());
                options.JsonSerializerOptions.Converters.Add(new FlexibleDictionaryListConverter());
            });

        // Controllers carry [ApiVersion("1.0")] and "api/v{version:apiVersion}/..." routes; the few without
        // a version attribute take 1.0.
        services.AddApiVersioning(options =>
            {
                options.DefaultApiVersion = new ApiVersion(1, 0);
                options.AssumeDefaultVersionWhenUnspecified = true;
                options.ReportApiVersions = true;
            })
            .AddMvc();

        // "Permission:..." and "ReportAccess:..." policies come from the attributes; the named ones from Policies.
        services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
        services.AddSingleton<IAuthorizationHandler, PermissionAuthorizationHandler>();
        services.AddSingleton<IAuthorizationHandler, ReportAccessAuthorizationHandler>();
        services.AddAuthorization(options =>
        {
            options.AddPolicy(Policies.RequireAdmin, policy => policy
                .RequireAuthenticatedUser()
                .RequireClaim("permission", "Users.Manage"));
            // Staff, not a party-portal login (party tokens carry the Party.Portal.* keys).
            options.AddPolicy(Policies.InternalStaff, policy => policy
                .RequireAuthenticatedUser()
                .RequireAssertion(context => !context.User.HasClaim(c =>
                    c.Type == "permission" && c.Value.StartsWith("Party.Portal.", StringComparison.Ordinal))));
        });

        services.AddCors(options => options.AddPolicy(CorsPolicy, policy =>
        {
            if (useProductionCors)
            {
                var configured = configuration.GetSection("Cors:AllowedOrigins").Get<string[]>() ?? [];
                policy.WithOrigins(MobileAppOrigins.With(configured, configuration.GetValue("Cors:AllowMobileApp", false)))
                    .AllowAnyHeader()
                    .AllowAnyMethod();
            }
            else
            {
                policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod();
            }
        }));

        // The policies the controllers name with [EnableRateLimiting]: sign-in attempts ("auth") and
        // session upkeep ("session"), counted per client address.
        services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            options.AddPolicy("auth", context => RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 20, Window = TimeSpan.FromMinutes(1) }));
            options.AddPolicy("session", context => RateLimitPartition.GetFixedWindowLimiter(
                context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                _ => new FixedWindowRateLimiterOptions { PermitLimit = 120, Window = TimeSpan.FromMinutes(1) }));
        });

        // The services of this part: on-demand sweeps and the update pipeline are singletons that open
        // their own scopes; the invoice-link store keeps one writer gate.
        services.AddSingleton<IInvoiceLinkStore, InvoiceLinkStore>();
        services.AddSingleton<IRewardPointsBackfillService, RewardPointsBackfillService>();
        services.AddSingleton<IRewardPointsRecalculationService, RewardPointsRecalculationService>();
        services.AddSingleton<ISystemUpdateOrchestrator, SystemUpdateOrchestratorService>();

        services.AddHostedService<ScheduledBackupBackgroundService>();
        services.AddHostedService<TallyAutoSyncBackgroundService>();
        services.AddHostedService<MarketAutoSyncBackgroundService>();
        services.AddHostedService<InvoiceLinkPurgeService>();

        return services;
    }

    public static WebApplication UseElraTroApiCorePipeline(this WebApplication app, IWebHostEnvironment environment)
    {
        app.UseMiddleware<ExceptionHandlingMiddleware>();
        app.UseRouting();
        app.UseCors(CorsPolicy);
        app.UseRateLimiter();
        app.UseAuthentication();
        // After authentication and routing: a branch-sync token only reaches branch-sync endpoints.
        app.UseBranchTokenScope();
        app.UseAuthorization();
        app.MapControllers();
        return app;
    }
}
