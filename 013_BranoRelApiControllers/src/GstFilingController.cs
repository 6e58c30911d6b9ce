/*
 * Exposes three company-scoped endpoints that each forward to the mediator: requesting a GSTR OTP,
 * verifying it, and reading the session status. All three require the Companies.Manage permission
 * and take companyId from the route. Verification returns the expiry DateTimeOffset produced by
 * the verify command.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Compliance.Commands;
using BranoRel.Application.Features.Compliance.Queries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

public record VerifyGstrOtpRequest(string Otp);

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/gst-filing")]
[Authorize]
public class GstFilingController : BaseApiController
{
    [HttpPost("gstr/otp")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> RequestGstrOtp(Guid companyId, CancellationToken ct)
    {
        // Any result from the command is discarded; the caller gets 204 once the send completes
        // without throwing.
        await Mediator.Send(new RequestGstrOtpCommand(companyId), ct);
        return NoContent();
    }

    [HttpPost("gstr/otp/verify")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(DateTimeOffset), StatusCodes.Status200OK)]
    public async Task<ActionResult<DateTimeOffset>> VerifyGstrOtp(
        Guid companyId, VerifyGstrOtpRequest request, CancellationToken ct)
    {
        // Only the OTP string is read from the body; the company comes from the route, so the body
        // cannot name a different company.
        var expiry = await Mediator.Send(
            new VerifyGstrOtpCommand(companyId, request.Otp), ct);
        return Ok(expiry);
    }

    [HttpGet("gstr/session-status")]
    [HasPermission("Companies.Manage")]
    [ProducesResponseType(typeof(GstrSessionStatusDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<GstrSessionStatusDto>> GstrSessionStatus(
        Guid companyId, CancellationToken ct)
    {
        // The status DTO is returned unchanged as 200.
        var status = await Mediator.Send(new GetGstrSessionStatusQuery(companyId), ct);
        return Ok(status);
    }
}
