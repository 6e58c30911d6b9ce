using BranoRel.Application.Common.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Api.Filters;

/// <summary>
/// Refuses the request (403, code <c>PasswordResetRequired</c>) while the signed-in user still has to set
/// a new password, except on actions marked <see cref="AllowPasswordResetPendingAttribute"/>.
/// </summary>
public sealed class RequirePasswordAlreadySetFilter : IAsyncActionFilter
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public RequirePasswordAlreadySetFilter(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Endpoint metadata carries controller attributes as well as action ones, so marking
        // either exempts the action.
        var allowed = context.ActionDescriptor.EndpointMetadata.OfType<AllowPasswordResetPendingAttribute>().Any();
        // A request with no user id is not checked here.
        if (!allowed && _currentUser.UserId is { } userId)
        {
            // An unknown user id reads as false (the default of bool) and is let through.
            var mustReset = await _db.Users.AsNoTracking()
                .Where(u => u.Id == userId)
                .Select(u => u.MustResetPassword)
                .FirstOrDefaultAsync(context.HttpContext.RequestAborted);
            if (mustReset)
            {
                context.Result = new ObjectResult(new
                {
                    code = "PasswordResetRequired",
                    message = "Set a new password before using the portal.",
                })
                { StatusCode = StatusCodes.Status403Forbidden };
                // Setting Result without calling next stops the action from running.
                return;
            }
        }

        await next();
    }
}
