/*
 * Provides anonymous, rate-limited endpoints that let a branch device enroll with a branch code
 * and one-time code, and trade a credential id and secret for a token. Each action copies the JSON
 * body into a MediatR command, awaits the handler, and returns its result as 200 OK.
 */
using System.Threading;
using Asp.Versioning;
using BranoRel.Application.Features.Branches.Commands;
using BranoRel.Application.Features.Branches.Dtos;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The enroll body carries CompanyId because this route has no company segment. The device
/// identifier and label may be null.
/// </summary>
public record BranchEnrollRequest(Guid CompanyId, string BranchCode, string OtpCode, string? DeviceIdentifier, string? DeviceLabel);
public record BranchTokenRequest(Guid CompanyId, Guid CredentialId, string Secret);

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/branch-auth")]
[AllowAnonymous]
[EnableRateLimiting("auth")]
public class BranchAuthController : BaseApiController
{
    [HttpPost("enroll")]
    [ProducesResponseType(typeof(BranchEnrollmentResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchEnrollmentResultDto>> Enroll([FromBody] BranchEnrollRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new ClaimBranchEnrollmentCommand(
            request.CompanyId, request.BranchCode, request.OtpCode, request.DeviceIdentifier, request.DeviceLabel), ct);
        return Ok(result);
    }

    [HttpPost("token")]
    [ProducesResponseType(typeof(BranchTokenDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchTokenDto>> Token([FromBody] BranchTokenRequest request, CancellationToken ct)
    {
        // The caller's remote IP is added to the command as a string. It is null when the
        // connection reports no remote address.
        var result = await Mediator.Send(new IssueBranchTokenCommand(
            request.CompanyId, request.CredentialId, request.Secret, HttpContext.Connection.RemoteIpAddress?.ToString()), ct);
        return Ok(result);
    }
}
