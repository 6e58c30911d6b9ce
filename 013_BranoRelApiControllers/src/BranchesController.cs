/*
 * Serves a company's branches over REST: listing and reading branches, creating and updating them,
 * and changing their status. It also issues enrollment challenges, lists and revokes device
 * credentials, and returns a dashboard. Every route is nested under a company id. Each action maps
 * route, query and body values into a MediatR query or command and returns the handler's result
 * unchanged. The class requires authentication, and each action names a permission. The one
 * exception is the claim endpoint, which is anonymous and rate limited and sends the same
 * enrollment command as the branch-auth controller.
 */
using System.Threading;
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Branches.Commands;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Application.Features.Branches.Queries;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BranoRel.Api.Controllers;

/// <summary>
/// The :guid constraints stop non-GUID segments from matching, so such requests get 404 instead of
/// reaching an action.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/branches")]
[Authorize]
public class BranchesController : BaseApiController
{
    [HttpGet]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(IReadOnlyList<BranchDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<BranchDto>>> GetBranches(Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetBranchesQuery(companyId), ct);
        return Ok(result);
    }

    [HttpGet("{branchId:guid}")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(BranchDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchDto>> GetBranchById(Guid companyId, Guid branchId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetBranchByIdQuery(companyId, branchId), ct);
        return Ok(result);
    }

    [HttpPost]
    [HasPermission("Branches.Manage")]
    [ProducesResponseType(typeof(BranchDto), StatusCodes.Status201Created)]
    public async Task<ActionResult<BranchDto>> CreateBranch(Guid companyId, [FromBody] CreateBranchRequest request, CancellationToken ct)
    {
        // The company id comes from the route, not the body. The arguments are positional and many
        // are strings, so reordering them would still compile but silently swap fields.
        var command = new CreateBranchCommand(
            companyId,
            request.BranchCode,
            request.BranchName,
            request.Address,
            request.City,
            request.State,
            request.Pincode,
            request.PhoneNumber,
            request.Email,
            request.Gstin,
            request.IsHeadquarters,
            request.NumberPrefix,
            request.NumberSuffix);
        var result = await Mediator.Send(command, ct);
        // Returns 201 with a Location header built from GetBranchById's route. The branchId value
        // is the created branch's Id, and version fills the route template's version segment.
        return CreatedAtAction(nameof(GetBranchById), new { companyId, branchId = result.Id, version = "1.0" }, result);
    }

    [HttpPut("{branchId:guid}")]
    [HasPermission("Branches.Manage")]
    [ProducesResponseType(typeof(BranchDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchDto>> UpdateBranch(Guid companyId, Guid branchId, [FromBody] UpdateBranchRequest request, CancellationToken ct)
    {
        // Unlike creation, no branch code or headquarters flag is passed, so this endpoint cannot
        // change either.
        var command = new UpdateBranchCommand(
            companyId,
            branchId,
            request.BranchName,
            request.Address,
            request.City,
            request.State,
            request.Pincode,
            request.PhoneNumber,
            request.Email,
            request.Gstin,
            request.NumberPrefix,
            request.NumberSuffix);
        var result = await Mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpPost("{branchId:guid}/status")]
    [HasPermission("Branches.Manage")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> SetBranchStatus(Guid companyId, Guid branchId, [FromBody] SetBranchStatusRequest request, CancellationToken ct)
    {
        // The body's Status is forwarded as given, and the bool answer comes from the handler.
        var result = await Mediator.Send(new SetBranchStatusCommand(companyId, branchId, request.Status), ct);
        return Ok(result);
    }

    [HttpPost("{branchId:guid}/enrollment-challenge")]
    [HasPermission("Branches.Enroll")]
    [ProducesResponseType(typeof(BranchEnrollmentChallengeDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchEnrollmentChallengeDto>> CreateEnrollmentChallenge(Guid companyId, Guid branchId, CancellationToken ct)
    {
        // Takes no body: only the two route ids go into the command.
        var result = await Mediator.Send(new CreateBranchEnrollmentChallengeCommand(companyId, branchId), ct);
        return Ok(result);
    }

    /// <summary>
    /// AllowAnonymous overrides the class-level Authorize for this action only, and the named
    /// "auth" rate-limiting policy applies. It sends the same command as the branch-auth enroll
    /// endpoint, but takes the company id from the route instead of the body.
    /// </summary>
    [HttpPost("enroll")]
    [AllowAnonymous]
    [EnableRateLimiting("auth")]
    [ProducesResponseType(typeof(BranchEnrollmentResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchEnrollmentResultDto>> ClaimEnrollment(Guid companyId, [FromBody] ClaimEnrollmentRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(new ClaimBranchEnrollmentCommand(
            companyId, request.BranchCode, request.OtpCode, request.DeviceIdentifier, request.DeviceLabel), ct);
        return Ok(result);
    }

    [HttpGet("credentials")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(IReadOnlyList<BranchCredentialDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<IReadOnlyList<BranchCredentialDto>>> GetCredentials(Guid companyId, [FromQuery] Guid? branchId, CancellationToken ct)
    {
        // branchId is optional. When it is absent from the query string, null is passed into the
        // query.
        var result = await Mediator.Send(new GetBranchCredentialsQuery(companyId, branchId), ct);
        return Ok(result);
    }

    [HttpPost("credentials/{credentialId:guid}/revoke")]
    [HasPermission("Branches.Manage")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> RevokeCredential(Guid companyId, Guid credentialId, [FromBody] RevokeCredentialRequest request, CancellationToken ct)
    {
        // The revoke reason is taken from the body and passed on unchanged.
        var result = await Mediator.Send(new RevokeBranchCredentialCommand(companyId, credentialId, request.Reason), ct);
        return Ok(result);
    }

    [HttpGet("operations-dashboard")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(BranchOperationsDashboardDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchOperationsDashboardDto>> GetOperationsDashboard(Guid companyId, CancellationToken ct)
    {
        // Only the route's company id scopes the dashboard query.
        var result = await Mediator.Send(new GetBranchOperationsDashboardQuery(companyId), ct);
        return Ok(result);
    }
}
