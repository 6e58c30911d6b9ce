/*
 * Lets a request from an authenticated user holding the permission claim "Branches.Sync" reach
 * only endpoints whose HasPermissionAttribute metadata names the policy
 * "Permission:Branches.Sync". Any other endpoint gets a 403 with a JSON error body, and the
 * pipeline stops there. Requests without that claim go straight to the next middleware. The
 * extension method registers the class in the application pipeline.
 */
using System.Linq;
using BranoRel.Application.Common.Models;
using Microsoft.AspNetCore.Http;

namespace BranoRel.Api.Middleware;

public sealed class BranchTokenScopeMiddleware
{
    private static readonly string BranchSyncPolicy = "Permission:Branches.Sync";

    private readonly RequestDelegate _next;

    public BranchTokenScopeMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var hasBranchSyncackenTokenType =
            context.User.Identity?.IsAuthenticated == true &&
            context.User.HasClaim("permission", "Branches.Sync");

        if (hasBranchSyncackenTokenType)
        {
            var endpoint = context.GetEndpoint();
            // A null endpoint makes this expression false, so a sync-claim caller with no selected
            // endpoint is rejected. The policy comparison is ordinal and case-sensitive.
            var isBranchSyncEndpoint = endpoint?.Metadata
                .GetOrderedMetadata<HasPermissionAttribute>()
                .Any(attribute => string.Equals(attribute.Policy, BranchSyncPolicy, StringComparison.Ordinal)) == true;

            if (!isBranchSyncEndpoint)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new
                {
                    code = "Forbidden",
                    message = "Branch sync credentials can only be used for branch synchronisation.",
                });
                return;
            }
        }

        await _next(context);
    }
}

public static class BranchTokenScopeMiddlewareExtensions
{
    public static IApplicationBuilder UseBranchTokenScope(this IApplicationBuilder app)
    {
        return app.UseMiddleware<BranchTokenScopeMiddleware>();
    }
}
