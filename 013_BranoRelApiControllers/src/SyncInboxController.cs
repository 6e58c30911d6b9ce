/*
 * Serves a company's voucher sync inbox over HTTP. Each action wraps the route, query and body
 * values in a MediatR request, passes on the cancellation token, and returns the handler's result
 * with status 200. Listing requires Vouchers.View, while completing and discarding require
 * Vouchers.Create.
 */
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Asp.Versioning;
namespace BranoRel.Api.Controllers;

[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/sync-inbox")]
[Authorize]
public class SyncInboxController : BaseApiController
{
    [HttpGet("vouchers")]
    [Application.Common.Models.HasPermission("Vouchers.View")]
    [ProducesResponseType(typeof(IReadOnlyList<Application.Features.BranchSync.Inbox.SyncInboxVoucherDto>), 200)]
    public async Task<ActionResult<IReadOnlyList<Application.Features.BranchSync.Inbox.SyncInboxVoucherDto>>> GetVouchers(
        Guid companyId, [FromQuery] bool includeCompleted, CancellationToken ct)
    {
        var result = await Mediator.Send(
            new Application.Features.BranchSync.Inbox.GetSyncInboxVouchersQuery(companyId, includeCompleted), ct);
        return Ok(result);
    }

    [HttpPost("vouchers/{inboxId:guid}/complete")]
    [Application.Common.Models.HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(bool), 200)]
    public async Task<ActionResult<bool>> Complete(
        Guid companyId, Guid inboxId, [FromBody] CompleteSyncInboxRequest request, CancellationToken ct)
    {
        // The inbox entry id comes from the route and the voucher id from the JSON body; both go
        // to the command together with the company.
        var result = await Mediator.Send(
            new Application.Features.BranchSync.Inbox.CompleteSyncInboxVoucherCommand(companyId, inboxId, request.VoucherId), ct);
        return Ok(result);
    }

    [HttpPost("vouchers/{inboxId:guid}/discard")]
    [Application.Common.Models.HasPermission("Vouchers.Create")]
    [ProducesResponseType(typeof(bool), 200)]
    public async Task<ActionResult<bool>> Discard(Guid companyId, Guid inboxId, CancellationToken ct)
    {
        // Discard needs no body, only the company and inbox ids from the route.
        var result = await Mediator.Send(
            new Application.Features.BranchSync.Inbox.DiscardSyncInboxVoucherCommand(companyId, inboxId), ct);
        return Ok(result);
    }
}

/// <summary>
/// Request body for completing an inbox entry, carrying the voucher to pair with it.
/// </summary>
public record CompleteSyncInboxRequest(Guid VoucherId);
