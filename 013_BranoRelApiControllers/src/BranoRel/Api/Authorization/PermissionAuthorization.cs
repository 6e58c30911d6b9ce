using BranoRel.Application.Common.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace BranoRel.Api.Authorization;

/// <summary>Any one of these permission keys opens the endpoint.</summary>
public sealed record PermissionRequirement(IReadOnlyList<string> PermissionKeys) : IAuthorizationRequirement;

/// <summary>Any one of these report keys opens the endpoint.</summary>
public sealed record ReportAccessRequirement(IReadOnlyList<string> ReportKeys) : IAuthorizationRequirement;

/// <summary>
/// Builds the policies that <see cref="HasPermissionAttribute"/>, <see cref="HasAnyPermissionAttribute"/>
/// (<c>Permission:a|b</c>) and <see cref="HasReportAccessAttribute"/> (<c>ReportAccess:a|b</c>) name;
/// every other policy name is looked up among the registered policies.
/// </summary>
public sealed class PermissionPolicyProvider : DefaultAuthorizationPolicyProvider
{
    public PermissionPolicyProvider(IOptions<AuthorizationOptions> options) : base(options) { }

    public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
    {
        if (policyName.StartsWith(HasPermissionAttribute.PolicyPrefix, StringComparison.Ordinal))
        {
            var keys = policyName[HasPermissionAttribute.PolicyPrefix.Length..].Split(HasAnyPermissionAttribute.Separator);
            return new AuthorizationPolicyBuilder().RequireAuthenticatedUser()
                .AddRequirements(new PermissionRequirement(keys)).Build();
        }

        if (policyName.StartsWith(HasReportAccessAttribute.PolicyPrefix, StringComparison.Ordinal))
        {
            var keys = HasReportAccessAttribute.SplitPolicyKeys(policyName[HasReportAccessAttribute.PolicyPrefix.Length..]);
            return new AuthorizationPolicyBuilder().RequireAuthenticatedUser()
                .AddRequirements(new ReportAccessRequirement(keys)).Build();
        }

        return await base.GetPolicyAsync(policyName);
    }
}

/// <summary>Reads the token's <c>permission</c> claims; holding any one of the keys is enough.</summary>
public sealed class PermissionAuthorizationHandler : AuthorizationHandler<PermissionRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        if (requirement.PermissionKeys.Any(key => context.User.HasClaim("permission", key)))
            context.Succeed(requirement);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Reads the token's <c>reportKey</c> claims: <c>*</c> (every report) or any one of the endpoint's keys.
/// </summary>
public sealed class ReportAccessAuthorizationHandler : AuthorizationHandler<ReportAccessRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, ReportAccessRequirement requirement)
    {
        if (context.User.HasClaim("reportKey", "*")
            || requirement.ReportKeys.Any(key => context.User.HasClaim("reportKey", key)))
            context.Succeed(requirement);
        return Task.CompletedTask;
    }
}
