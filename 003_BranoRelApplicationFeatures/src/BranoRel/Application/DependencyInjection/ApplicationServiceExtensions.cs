using System.Reflection;
using BranoRel.Application.Common.Behaviors;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Roles.Common;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace BranoRel.Application.DependencyInjection;

/// <summary>
/// Registers Application-layer services: MediatR handlers + pipeline behaviors (validation,
/// logging, unhandled-exception, license-guard, company-access), FluentValidation validators, and the
/// Mapperly mappers. Called from the Api host so Application has no host dependency.
/// </summary>
public static class ApplicationServiceExtensions
{
    /// <summary>
    /// Registers all Application services. Call from the Api host: <c>builder.Services.AddApplication();</c>
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // Scanning the executing assembly means handlers and validators are found only in this
        // project; ones defined in another assembly are never registered.
        var assembly = Assembly.GetExecutingAssembly();
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(assembly));
        services.AddValidatorsFromAssembly(assembly);
        // The mappers are stateless generated code, so a single shared instance serves every
        // request.
        services.AddSingleton<ICompanyMapper, CompanyMapper>();
        services.AddSingleton<IAccountGroupMapper, AccountGroupMapper>();
        services.AddSingleton<ILedgerMapper, LedgerMapper>();
        // The MarketConnect feeds read through IErpDbContext, which the application context provides.
        services.AddScoped<BranoRel.Application.Common.Interfaces.IErpDbContext>(sp => sp.GetRequiredService<BranoRel.Application.Common.Interfaces.IApplicationDbContext>());
        // Group Reports — per-company query context + report dispatcher.
        services.AddScoped<BranoRel.Application.Common.Interfaces.IGroupReportScope, BranoRel.Application.Common.Interfaces.GroupReportScope>();
        // Scoped so the report runner and the scope it reads share one per-company context within
        // a request.
        services.AddScoped<BranoRel.Application.Features.GroupCompanies.IGroupReportRunner, BranoRel.Application.Features.GroupCompanies.GroupReportRunner>();
        // Group Reports — payment decision runner.
        services.AddScoped<BranoRel.Application.Features.GroupCompanies.GroupPaymentDecisionRunner>();
        // Behavior order = execution order (first registered runs outermost):
        //   1. Exceptions   — Converts unhandled errors → clean ProblemDetails.
        //   2. License      — Blocks everything if app is expired / locked.
        //   3. Logging      — Logs every request + execution time.
        //   4. Validation   — Catches bad input before it hits the handler.
        //   5. Access       — Routed-company guard: refuses an operation on a company the token
        //                     can't reach. Registered after validation so it runs only on otherwise-valid requests.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(UnhandledExceptionBehavior<,>));
        // MediatR wraps behaviors in registration order, so moving a line here changes which check
        // runs first; a license block still passes through the exception behavior above it.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(LicenseGuardBehavior<,>));
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(LoggingBehavior<,>));
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(ValidationBehavior<,>));
        // Runs after validation, so a malformed request is reported as invalid rather than as
        // forbidden.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(CompanyAccessBehavior<,>));
        // Group / branch guards — run right after the company-access check.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(GroupCompanyGuardBehavior<,>));
        // The group guard and both branch behaviors run only once the company-access check has
        // passed.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(BranchDataHoldBehavior<,>));
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(BranchPolicyBehavior<,>));
        // SecurityFacility feature gate + role-based screen permissions.
        services.AddScoped<RoleAccessGate>();
        // The gate is scoped so the behavior and any handler in the same request see the same role
        // decisions.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(SecurityFacilityBehavior<,>));
        // Invoice edit approval + mobile device gate.
        services.AddSingleton<BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditApprovalStore>();
        // The approval store is a singleton so pending approvals survive across requests, while
        // the gate that reads it is per request.
        services.AddScoped<BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditGate>();
        services.AddScoped<BranoRel.Application.Features.Licensing.MobileDeviceGate>();
        // Registered last, so invoice-edit approval is checked innermost, after every access and
        // policy check.
        services.AddTransient(typeof(IPipelineBehavior<,>), typeof(BranoRel.Application.Features.Vouchers.EditApproval.InvoiceEditApprovalBehavior<,>));
        return services;
    }
}
