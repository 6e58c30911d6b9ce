/*
 * Exposes HTTP endpoints for a single branch of a company, with both ids taken from the route.
 * Branch devices use them to sync vouchers, transfers, exports, recovery, encrypted backups and
 * restore checks, and HQ users use them to administer the same data. Each action requires an
 * authenticated caller plus a permission: device calls need Branches.Sync, HQ reads need
 * Branches.View, and HQ changes need Branches.Manage. Almost every action packs its route, query
 * and body values into one request object, passes it to the base controller's Mediator, and
 * returns the result with status 200. Backups are opened, sent as offset-addressed parts and
 * completed through separate calls that share the backup id in the route.
 */
using Asp.Versioning;
using BranoRel.Application.Features.BranchSync;
using BranoRel.Application.Features.BranchSync.Commands;
using BranoRel.Application.Features.BranchSync.DataSafe;
using BranoRel.Application.Features.BranchSync.HqDashboard;
using BranoRel.Application.Features.BranchSync.HqVouchers;
using BranoRel.Application.Features.BranchSync.Queries;
using BranoRel.Application.Features.BranchSync.RestoreCheck;
using BranoRel.Application.Features.BranchSync.Dtos;
using BranoRel.Application.Features.InterBranchTransfers.Commands;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using BranoRel.Application.Features.InterBranchTransfers.Queries;
using BranoRel.Application.Features.TallyImport.AutoExport;
using BranoRel.Application.Common.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Device (branch-agent) contract for offline vouchers, inter-branch transfer
/// acceptance and heartbeat.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/branches/{branchId:guid}/sync")]
[Authorize]
public class BranchSyncController : BaseApiController
{
    /// <summary>Device pushes a batch of offline voucher events.</summary>
    [HttpPost("push")]
    [HasPermission("Branches.Sync")]
    [RequestSizeLimit(50_000_000)]
    [ProducesResponseType(typeof(BranchSyncPushResponse), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchSyncPushResponse>> PushSyncEvents(
        Guid companyId, Guid branchId,
        [FromBody] BranchSyncPushRequest request, CancellationToken ct)
    {
        // Only the event list comes from the body; the company and branch ids come from the route,
        // so a device cannot scope its events to another branch through the payload. The
        // RequestSizeLimit attribute raises the accepted body size for this action to 50,000,000
        // bytes so that large offline batches can be sent in one request.
        var result = await Mediator.Send(
            new IngestBranchSyncEventsCommand(companyId, branchId, request.Events), ct);
        // The handler's response is returned unchanged with status 200. This action adds no error
        // mapping of its own, so a failing command surfaces however the rest of the request
        // pipeline handles exceptions.
        return Ok(result);
    }

    /// <summary>Open transfers addressed to this device (destination or origin).</summary>
    [HttpGet("transfers")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(List<BranchTransferDocumentDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<BranchTransferDocumentDto>>> GetTransfers(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBranchTransferDocumentsQuery(companyId, branchId), ct));

    /// <summary>Device confirms its side of a transfer (receive / accept / reject).</summary>
    [HttpPost("transfers/{transferId:guid}/{step}")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> TransferAction(
        Guid companyId, Guid branchId, Guid transferId, string step,
        [FromBody] BranchTransferActionRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(
            new BranchTransferActionCommand(companyId, branchId, transferId, step,
                request.VoucherNumber, request.Notes), ct));

    /// <summary>HQ-created vouchers pending device acknowledgement.</summary>
    [HttpGet("hq-vouchers")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(List<BranchHqVoucherDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<BranchHqVoucherDto>>> PendingHqVouchers(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetPendingHqVouchersQuery(companyId, branchId), ct));

    /// <summary>Device acknowledges (creation result or edit apply) of an HQ voucher.</summary>
    [HttpPost("hq-vouchers/{id:guid}/ack")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> AcknowledgeHqVoucher(
        Guid companyId, Guid branchId, Guid id,
        [FromBody] HqVoucherAckRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(
            new AcknowledgeHqVoucherCommand(companyId, branchId, id, request.Revision,
                request.Success, request.ErrorMessage, request.VoucherNumber), ct));

    /// <summary>Device heartbeat + pending counters.</summary>
    [HttpPost("status")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> ReportStatus(
        Guid companyId, Guid branchId,
        [FromBody] BranchDeviceStatusRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(
            new ReportBranchDeviceStatusCommand(companyId, branchId, request), ct));

    /// <summary>Pending device auto-exports (Tally XML) awaiting this device.</summary>
    [HttpGet("tally-exports")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(List<DeviceTallyExportDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<DeviceTallyExportDto>>> TallyExports(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetDeviceTallyExportsQuery(companyId, branchId), ct));

    /// <summary>One page of rows for a device auto-export (Tally XML generated locally on the device).</summary>
    [HttpGet("tally-exports/{profileId:guid}/data")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(DeviceTallyExportDataDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DeviceTallyExportDataDto>> TallyExportData(
        Guid companyId, Guid branchId, Guid profileId,
        [FromQuery] string kind, [FromQuery] Guid? targetBranchId, CancellationToken ct)
        => Ok(await Mediator.Send(
            new GetDeviceTallyExportDataQuery(companyId, branchId, profileId, kind, targetBranchId), ct));

    /// <summary>Device reports delivery of an auto-export.</summary>
    [HttpPost("tally-exports/{profileId:guid}/result")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> TallyExportResult(
        Guid companyId, Guid branchId, Guid profileId,
        [FromBody] DeviceTallyExportResultRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(
            new ReportDeviceTallyExportCommand(companyId, branchId, profileId, request), ct));

    /// <summary>Admin consolidation: merge device event log into central vouchers.</summary>
    [HttpPost("consolidate")]
    [HasPermission("Branches.Manage")]
    [ProducesResponseType(typeof(BranchConsolidationSummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchConsolidationSummaryDto>> ConsolidateBranch(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new ConsolidateBranchVouchersCommand(companyId, branchId), ct));

    /// <summary>HQ reconciliation report: device vouchers vs extracted database vouchers.</summary>
    [HttpGet("reconciliation")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(BranchReconciliationReportDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchReconciliationReportDto>> GetReconciliation(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBranchReconciliationQuery(companyId, branchId), ct));

    // ---- HQ recovery authorization -------------------------------------

    /// <summary>List all recovery authorizations for the branch.</summary>
    [HttpGet("recovery")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(List<BranchRecoveryAuthorizationDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<BranchRecoveryAuthorizationDto>>> GetRecoveries(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBranchRecoveriesQuery(companyId, branchId), ct));

    /// <summary>Issue a time-limited recovery authorization for the branch.</summary>
    [HttpPost("recovery/authorize")]
    [HasPermission("Branches.Manage")]
    [ProducesResponseType(typeof(BranchRecoveryAuthorizationDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchRecoveryAuthorizationDto>> AuthorizeRecovery(
        Guid companyId, Guid branchId,
        [FromBody] AuthorizeBranchRecoveryRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(
            new AuthorizeBranchRecoveryCommand(companyId, branchId, request.Reason, request.CurrentPassword), ct));

    /// <summary>Cancel an active recovery authorization.</summary>
    [HttpPost("recovery/{authorizationId:guid}/cancel")]
    [HasPermission("Branches.Manage")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> CancelRecovery(
        Guid companyId, Guid branchId, Guid authorizationId, CancellationToken ct)
        => Ok(await Mediator.Send(
            new CancelBranchRecoveryCommand(companyId, branchId, authorizationId), ct));

    /// <summary>Device fetches recovery eligibility summary (active auth + counts).</summary>
    [HttpGet("recovery/summary")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(BranchRecoverySummaryDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchRecoverySummaryDto>> RecoverySummary(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBranchRecoverySummaryQuery(companyId, branchId), ct));

    /// <summary>Device fetches master entitlements scoped to branch godown/ledgers.</summary>
    [HttpGet("recovery/masters")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(List<string>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<string>>> RecoveryMasters(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBranchRecoveryMastersQuery(companyId, branchId), ct));

    /// <summary>Device pulls back eligible consolidated vouchers (payloads included).</summary>
    [HttpGet("recovery/vouchers")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(BranchRecoveryPageDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchRecoveryPageDto>> RecoveryVouchers(
        Guid companyId, Guid branchId,
        [FromQuery] long after = 0, [FromQuery] int take = 200,
        [FromQuery] string? device = null, CancellationToken ct = default)
        => Ok(await Mediator.Send(
            new GetBranchRecoveryVouchersQuery(companyId, branchId, after, take, device), ct));

    /// <summary>Device reports recovery completion with counts and summary.</summary>
    [HttpPost("recovery/{authorizationId:guid}/report")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<ActionResult<bool>> ReportRecovery(
        Guid companyId, Guid branchId, Guid authorizationId,
        [FromBody] BranchRecoveryReportRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(
            new ReportBranchRecoveryCommand(companyId, branchId, authorizationId,
                request.Success, request.RecoveredVouchers, request.NotRecoveredVouchers, request.Summary), ct));

    // ---- Branch data safety ------------------------------------------

    /// <summary>Branch vault status (latest restore point, pending backups).</summary>
    [HttpGet("data-safe")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(BranchDataSafeStatusDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<BranchDataSafeStatusDto>> DataSafeStatus(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetBranchDataSafeQuery(companyId, branchId), ct));

    /// <summary>Device: per-branch backup key + target devices.</summary>
    [HttpGet("data-safe/key")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(DataSafeKeyDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DataSafeKeyDto>> DataSafeKey(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetDataSafeKeyQuery(companyId, branchId), ct));

    /// <summary>Device: open an encrypted restore-point upload.</summary>
    [HttpPost("data-safe/backups")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(DataSafeUploadDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DataSafeUploadDto>> StartDataSafeBackup(
        Guid companyId, Guid branchId,
        [FromBody] StartDataSafeBackupRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(new StartDataSafeBackupCommand(companyId, branchId, request), ct));

    /// <summary>Device: upload one ordered encrypted part.</summary>
    [HttpPut("data-safe/backups/{backupId:guid}/parts/{offset:long}")]
    [HasPermission("Branches.Sync")]
    [RequestSizeLimit(4_198_400)]
    [ProducesResponseType(typeof(long), StatusCodes.Status200OK)]
    public async Task<ActionResult<long>> PutDataSafePart(
        Guid companyId, Guid branchId, Guid backupId, long offset, CancellationToken ct)
    {
        // The whole part is collected in memory because the command takes the part as a single
        // byte array rather than a stream; the using declaration frees the buffer when the action
        // returns. The RequestSizeLimit on this action is 4,198,400 bytes, which is 4,096 more
        // than the 4,194,304-byte cap checked in the loop below. A body between the two sizes
        // therefore gets past the server limit and is then rejected by that check.
        using var buffer = new MemoryStream();
        // This is a reusable scratch array of 81,920 bytes that is filled on each read. A full
        // 4,194,304-byte part takes at least 52 reads, because 4,194,304 / 81,920 = 51.2, and more
        // reads if the stream returns short chunks.
        var read = new byte[81920];
        // n holds the number of bytes delivered by the latest read; a value of zero marks the end
        // of the request body.
        int n;
        // The body is read until the stream reports zero bytes, and the cancellation token stops
        // the wait if the client disconnects or the request is aborted. Each call may return fewer
        // bytes than the array holds, so the loop does not assume full chunks.
        while ((n = await Request.Body.ReadAsync(read, ct)) > 0)
        {
            // The size test runs before the write, so the buffer never grows past 4,194,304 bytes.
            // Because the comparison is a strict greater-than, a part of exactly that size is
            // accepted. For example, 4,112,384 buffered bytes plus a full 81,920-byte read gives
            // exactly 4,194,304 and passes. A buffer of 4,177,920 plus 81,920 gives 4,259,840,
            // which returns 400 with a ProblemDetails body, and the rest of the request body is
            // left unread.
            if (buffer.Length + n > 4_194_304)
                return BadRequest(new ProblemDetails
                {
                    Title = "Part too large",
                    Detail = "A part is at most 4 MB.",
                });
            // Only the first n bytes are appended. After a short read, the rest of the array still
            // holds bytes from an earlier read, and copying the whole array would corrupt the
            // part.
            buffer.Write(read, 0, n);
        }

        // ToArray copies the buffered bytes into a new array of exactly the received length. An
        // empty body still reaches the command, as a zero-length array. The offset comes from the
        // route and is passed through without any check here; any check on whether it fits the
        // backup is left to the command.
        var next = await Mediator.Send(
            new PutDataSafePartCommand(companyId, branchId, backupId, offset, buffer.ToArray()), ct);
        // The long returned by the command is sent back as the response value so the device can
        // use it for its next call.
        return Ok(next);
    }

    /// <summary>Device: finalize a restore point.</summary>
    [HttpPost("data-safe/backups/{backupId:guid}/complete")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(DataSafeBackupDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<DataSafeBackupDto>> CompleteDataSafeBackup(
        Guid companyId, Guid branchId, Guid backupId, CancellationToken ct)
        => Ok(await Mediator.Send(
            new CompleteDataSafeBackupCommand(companyId, branchId, backupId), ct));

    /// <summary>Device: pickable restore points.</summary>
    [HttpGet("data-safe/restore")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(List<DataSafeBackupDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<DataSafeBackupDto>>> DataSafeRestoreList(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetDataSafeRestoreListQuery(companyId, branchId), ct));

    /// <summary>Device: one ranged, resumable part of a restore point.</summary>
    [HttpGet("data-safe/restore/{backupId:guid}/parts/{offset:long}")]
    [HasPermission("Branches.Sync")]
    public async Task<IActionResult> DataSafeRestorePart(
        Guid companyId, Guid branchId, Guid backupId, long offset,
        [FromQuery] string? device = null, CancellationToken ct = default)
    {
        // The optional device query value is null when the query string omits it, and it is
        // forwarded as is. This action declares no ProducesResponseType, so API descriptions do
        // not document the binary body it returns.
        var bytes = await Mediator.Send(
            new ReadDataSafePartQuery(companyId, branchId, backupId, offset, device), ct);
        // The bytes are sent as a generic binary file with no download name, so no
        // Content-Disposition header is added. File with a byte array does not turn on HTTP Range
        // processing by default, so the device resumes a download by requesting another route
        // offset, not by sending a Range header.
        return File(bytes, "application/octet-stream");
    }

    // ---- Restore check / proof -----------------------------------------

    /// <summary>Device's persisted verification watermark.</summary>
    [HttpGet("restore-check/watermark")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(RestoreWatermarkDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RestoreWatermarkDto>> RestoreWatermark(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetRestoreWatermarkQuery(companyId, branchId), ct));

    /// <summary>Restored branch's manifest page (id/revision/hash/spoolSeq).</summary>
    [HttpGet("restore-check/manifest")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(RestoreManifestPageDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<RestoreManifestPageDto>> RestoreManifest(
        Guid companyId, Guid branchId,
        [FromQuery] long after = 0, [FromQuery] int take = 1000, CancellationToken ct = default)
        => Ok(await Mediator.Send(
            new GetRestoreManifestQuery(companyId, branchId, after, take), ct));

    /// <summary>Payload rows for the given voucher ids.</summary>
    [HttpPost("restore-check/payloads")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(List<RestorePayloadDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<RestorePayloadDto>>> RestorePayloads(
        Guid companyId, Guid branchId,
        [FromBody] RestorePayloadsRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(
            new GetRestorePayloadsQuery(companyId, branchId, request.VoucherIds), ct));

    /// <summary>Master keys scoped to the branch godown/ledgers.</summary>
    [HttpGet("restore-check/masters")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(List<string>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<string>>> RestoreMasters(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(new GetRestoreMastersQuery(companyId, branchId), ct));

    /// <summary>Device reports its local verification result.</summary>
    [HttpPost("restore-check/report")]
    [HasPermission("Branches.Sync")]
    [ProducesResponseType(typeof(Guid), StatusCodes.Status200OK)]
    public async Task<ActionResult<Guid>> ReportRestoreCheck(
        Guid companyId, Guid branchId,
        [FromBody] RestoreCheckReportRequest request, CancellationToken ct)
        => Ok(await Mediator.Send(
            new ReportRestoreCheckCommand(companyId, branchId, request), ct));

    /// <summary>HQ: branch restore-check results.</summary>
    [HttpGet("restore-checks")]
    [HasPermission("Branches.View")]
    [ProducesResponseType(typeof(List<BranchRestoreCheckDto>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<BranchRestoreCheckDto>>> RestoreChecks(
        Guid companyId, Guid branchId, CancellationToken ct)
        => Ok(await Mediator.Send(
            new GetBranchRestoreChecksQuery(companyId, branchId), ct));
}
