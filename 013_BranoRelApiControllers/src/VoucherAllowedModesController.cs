using BranoRel.Api.Authorization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Generic allowed-modes lookup + edit-OTP helpers used by every voucher
/// module. Lives in its own controller because none of the EditAllowedModes
/// CRUD endpoints (per module) need the same auth posture and they
/// shouldn't gate each other.
/// </summary>
[ApiController]
[Route("api/vouchers")]
public sealed class VoucherAllowedModesController : ControllerBase
{
    private readonly IMediator _mediator;
    private readonly ICurrentTenantContext _tenantContext;

    public VoucherAllowedModesController(IMediator mediator, ICurrentTenantContext tenantContext)
    {
        _mediator = mediator;
        _tenantContext = tenantContext;
    }

    /// <summary>
    /// Resolves the voucher type and returns its allowed edit modes. Mirrors
    /// the UI's "fetch ConfigModule before letting user open the edit screen"
    /// pattern — UI calls this on Lookup result, then decides what to enable.
    /// </summary>
    [HttpGet("{voucherHeadId:guid}/allowed-modes")]
    public async Task<ActionResult<VoucherAllowedModesDto>> GetAllowedModes(Guid voucherHeadId, CancellationToken cancellationToken)
    {
        var companyId = _tenantContext.CompanyId;
        // Checked explicitly, so a missing company gives a 400 with a message rather than the
        // exception that CompanyId!.Value raises in the other controllers.
        if (companyId is null)
        {
            return BadRequest(new { message = "Company context is required." });
        }

        var result = await _mediator.Send(
            new GetVoucherAllowedModesQuery(companyId.Value, voucherHeadId),
            cancellationToken);

        // Any query failure becomes a bare 404; the failure details in the result are not
        // returned.
        return result.Success ? Ok(result.Value) : NotFound();
    }

    /// <summary>
    /// Sends an edit-OTP to a manager email. Caller polls GetAllowedModes after
    /// the manager has approved; once the second-person edit window opens, the
    /// caller's own <c>RequiredEditMode</c> flag returns true and the UI lets
    /// them through.
    /// </summary>
    [HttpPost("{voucherHeadId:guid}/edit-otp")]
    public async Task<IActionResult> SendEditOtp(Guid voucherHeadId, CancellationToken cancellationToken)
    {
        // The command carries only the voucher id; no request body is read.
        var result = await _mediator.Send(new SendEditOtpCommand(voucherHeadId), cancellationToken);
        return result.Success ? Ok() : BadRequest(result);
    }

    /// <summary>
    /// Records a manager approval. References the user by login + password
    /// (rather than ID) since the UI doesn't hold manager IDs.
    ///
    /// Anti-enumeration: every non-success outcome collapses to the same 403
    /// status, regardless of whether the cause is "user not found" vs "wrong
    /// password" vs "not a manager", so an attacker can't tell "this
    /// login/password pair exists but isn't manager" from "this login doesn't
    /// exist at all".
    /// </summary>
    [HttpPost("{voucherHeadId:guid}/manager-approval")]
    [EnableRateLimiting(ApiRateLimitPolicies.ManagerApproval)]
    public async Task<ActionResult<ManagerApprovalResultDto>> RecordManagerApproval(
        Guid voucherHeadId,
        [FromBody] ManagerApprovalRequest request,
        CancellationToken cancellationToken)
    {
        // Subject to the ManagerApproval rate-limit policy, since each call tests a login and
        // password pair.
        var result = await _mediator.Send(
            new RecordManagerApprovalCommand(voucherHeadId, request.ManagerLogin, request.Password),
            cancellationToken);

        if (result.Approved)
        {
            // Only an approved result reaches the caller, as the full DTO.
            return Ok(result);
        }

        // Single uniform 403 — the fine-grained reason is not exposed to the caller.
        return Forbid();
    }
}

/// <summary>
/// A record's generated ToString prints every property, Password included, so instances must stay
/// out of logs.
/// </summary>
public sealed record ManagerApprovalRequest(string ManagerLogin, string Password);

public sealed record SendEditOtpRequest(Guid ManagerUserId);
