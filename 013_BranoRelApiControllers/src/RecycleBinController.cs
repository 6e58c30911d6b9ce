/*
 * Exposes a company's recycle bin over HTTP. Clients can list deleted items, preview what
 * restoring a voucher, ledger or other master record would affect, restore it, view a deleted
 * voucher, purge single items, and preview or run emptying the bin. Each action copies its route
 * values (and the body flag, where there is one) into a query or command. It sends that through
 * the Mediator inherited from BaseApiController and returns the result as 200 OK. The controller
 * keeps no state of its own. Each restore route has a matching restore-impact GET of the same
 * shape.
 */
using Asp.Versioning;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.RecycleBin;
using BranoRel.Application.Features.RecycleBin.Commands;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Application.Features.RecycleBin.Queries;
using BranoRel.Application.Features.Vouchers.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Body for all three restore actions; AcknowledgeWarnings is forwarded unchanged as the command's
/// last argument, and the controller itself never inspects it.
/// </summary>
public record RestoreRequest(bool AcknowledgeWarnings);

/// <summary>
/// Every route is scoped by the companyId URL segment, which each action passes as the first
/// argument of its query or command; [Authorize] covers all actions, and each adds its own
/// HasPermission check.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/recycle-bin")]
[Authorize]
public class RecycleBinController : BaseApiController
{
    /// <summary>
    /// Takes only the company id, so no filtering or paging is applied at this layer.
    /// </summary>
    [HttpGet]
    [HasPermission("RecycleBin.View")]
    [ProducesResponseType(typeof(RecycleBinDto), 200)]
    public async Task<ActionResult<RecycleBinDto>> GetRecycleBin(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetRecycleBinQuery(companyId), ct));

    /// <summary>
    /// Read-only preview for restoring one voucher, gated by View rather than Restore.
    /// </summary>
    [HttpGet("vouchers/{voucherId:guid}/restore-impact")]
    [HasPermission("RecycleBin.View")]
    [ProducesResponseType(typeof(VoucherRestoreImpactDto), 200)]
    public async Task<ActionResult<VoucherRestoreImpactDto>> GetVoucherRestoreImpact(Guid companyId, Guid voucherId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetVoucherRestoreImpactQuery(companyId, voucherId), ct));

    /// <summary>
    /// Restore sends the voucher id from the route together with the body's acknowledgement flag.
    /// </summary>
    [HttpPost("vouchers/{voucherId:guid}/restore")]
    [HasPermission("RecycleBin.Restore")]
    [ProducesResponseType(typeof(RestoreResultDto), 200)]
    public async Task<ActionResult<RestoreResultDto>> RestoreVoucher(Guid companyId, Guid voucherId, RestoreRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new RestoreVoucherCommand(companyId, voucherId, request.AcknowledgeWarnings), ct));

    [HttpGet("ledgers/{ledgerId:guid}/restore-impact")]
    [HasPermission("RecycleBin.View")]
    [ProducesResponseType(typeof(LedgerRestoreImpactDto), 200)]
    public async Task<ActionResult<LedgerRestoreImpactDto>> GetLedgerRestoreImpact(Guid companyId, Guid ledgerId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetLedgerRestoreImpactQuery(companyId, ledgerId), ct));

    [HttpPost("ledgers/{ledgerId:guid}/restore")]
    [HasPermission("RecycleBin.Restore")]
    [ProducesResponseType(typeof(RestoreResultDto), 200)]
    public async Task<ActionResult<RestoreResultDto>> RestoreLedger(Guid companyId, Guid ledgerId, RestoreRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new RestoreLedgerCommand(companyId, ledgerId, request.AcknowledgeWarnings), ct));

    /// <summary>
    /// Returns the deleted voucher in the regular VoucherDto shape; nothing is restored or purged.
    /// </summary>
    [HttpGet("vouchers/{voucherId:guid}")]
    [HasPermission("RecycleBin.View")]
    [ProducesResponseType(typeof(VoucherDto), 200)]
    public async Task<ActionResult<VoucherDto>> GetDeletedVoucherDetail(Guid companyId, Guid voucherId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetDeletedVoucherDetailQuery(companyId, voucherId), ct));

    /// <summary>
    /// Purging uses DELETE with a /purge suffix and needs the separate RecycleBin.Purge permission;
    /// its response reuses RestoreResultDto.
    /// </summary>
    [HttpDelete("vouchers/{voucherId:guid}/purge")]
    [HasPermission("RecycleBin.Purge")]
    [ProducesResponseType(typeof(RestoreResultDto), 200)]
    public async Task<ActionResult<RestoreResultDto>> PurgeVoucher(Guid companyId, Guid voucherId, CancellationToken ct)
        => Ok(await Mediator.Send(new PurgeVoucherCommand(companyId, voucherId), ct));

    /// <summary>
    /// kind is an unconstrained string segment, unlike the guid-constrained ids, so any text
    /// matches the route and reaches the query as is; for example, masters/abc/{id}/restore-impact
    /// still binds.
    /// </summary>
    [HttpGet("masters/{kind}/{id:guid}/restore-impact")]
    [HasPermission("RecycleBin.View")]
    [ProducesResponseType(typeof(MasterRestoreImpactDto), 200)]
    public async Task<ActionResult<MasterRestoreImpactDto>> GetMasterRestoreImpact(
        Guid companyId, string kind, Guid id, CancellationToken ct)
        => Ok(await Mediator.Send(new GetMasterRestoreImpactQuery(companyId, kind, id), ct));

    /// <summary>
    /// Uses the same kind/id pair as the impact route, plus the acknowledgement flag from the body.
    /// </summary>
    [HttpPost("masters/{kind}/{id:guid}/restore")]
    [HasPermission("RecycleBin.Restore")]
    [ProducesResponseType(typeof(RestoreResultDto), 200)]
    public async Task<ActionResult<RestoreResultDto>> RestoreMaster(
        Guid companyId, string kind, Guid id, RestoreRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new RestoreMasterCommand(companyId, kind, id, request.AcknowledgeWarnings), ct));

    [HttpDelete("masters/{kind}/{id:guid}/purge")]
    [HasPermission("RecycleBin.Purge")]
    [ProducesResponseType(typeof(RestoreResultDto), 200)]
    public async Task<ActionResult<RestoreResultDto>> PurgeMaster(
        Guid companyId, string kind, Guid id, CancellationToken ct)
        => Ok(await Mediator.Send(new PurgeMasterCommand(companyId, kind, id), ct));

    /// <summary>
    /// The preview and the real empty send the same EmptyRecycleBinCommand and differ only in
    /// DryRun; the preview is gated by Purge, not View.
    /// </summary>
    [HttpGet("empty-preview")]
    [HasPermission("RecycleBin.Purge")]
    [ProducesResponseType(typeof(EmptyRecycleBinResultDto), 200)]
    public async Task<ActionResult<EmptyRecycleBinResultDto>> EmptyPreview(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new EmptyRecycleBinCommand(companyId, DryRun: true), ct));

    /// <summary>
    /// The same command as the preview, sent with DryRun false.
    /// </summary>
    [HttpPost("empty")]
    [HasPermission("RecycleBin.Purge")]
    [ProducesResponseType(typeof(EmptyRecycleBinResultDto), 200)]
    public async Task<ActionResult<EmptyRecycleBinResultDto>> Empty(Guid companyId, CancellationToken ct)
        => Ok(await Mediator.Send(new EmptyRecycleBinCommand(companyId, DryRun: false), ct));
}
