using Asp.Versioning;
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.SupportAccess;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Disaster-recovery endpoints that let the operations team regain control over a tenant when
/// every administrator has been locked out.
/// <para>
/// Recovery happens before anyone can sign in, so these routes are anonymous and rate-limited.
/// Every request carries a recovery grant, which the handlers validate before doing anything.
/// </para>
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/auth/recovery")]
[AllowAnonymous]
[EnableRateLimiting("auth")]
public class AccessRecoveryController : BaseApiController
{
    /// <summary>
    /// The grant travels in the POST body rather than the URL; this controller passes it through
    /// unchecked, so validation rests entirely on the handlers.
    /// </summary>
    public sealed record GrantRequest(string Grant);

    /// <summary>
    /// Lists candidate owners for reset; POST keeps the grant out of query strings and access logs.
    /// </summary>
    [HttpPost("owners")]
    public async Task<ActionResult<IReadOnlyList<RecoveryOwnerDto>>> Owners(GrantRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetRecoveryOwnersQuery(request.Grant), ct);
        return Ok(result);
    }

    public sealed record ResetOwnerRequest(string Grant, Guid UserId, string NewPassword);

    [HttpPost("reset-owner")]
    public async Task<ActionResult<RecoveryOwnerDto>> ResetOwner(ResetOwnerRequest request, CancellationToken ct)
    {
        // The user id comes from the body, so nothing here ties it to a route or tenant; the
        // command must reject users the grant does not cover.
        var result = await Mediator.Send(
            new RecoverOwnerPasswordCommand(request.Grant, request.UserId, request.NewPassword), ct);
        return Ok(result);
    }

    public sealed record OpenSupportRequest(string Grant, int Hours);

    [HttpPost("support-access")]
    public async Task<ActionResult<SupportAccessGrantDto>> OpenSupport(OpenSupportRequest request, CancellationToken ct)
    {
        // Hours is forwarded as sent, including zero or negative values; any bounds are the
        // handler's to enforce.
        var result = await Mediator.Send(new RecoverSupportAccessCommand(request.Grant, request.Hours), ct);
        return Ok(result);
    }
}
