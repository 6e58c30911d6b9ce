using System.Text.Json;
using Asp.Versioning;
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Commands;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Application.Features.TallyImport.Queries;
using BranoRel.Domain.Entities.Accounting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TallyParityReportRequest = ElraTro.Desktop.Client.Apis.TallyParityReportRequest;
using TallyParityCancelRequest = ElraTro.Desktop.Client.Apis.TallyParityCancelRequest;
using UpdateTallySyncIssuesRequest = ElraTro.Desktop.Client.Apis.UpdateTallySyncIssuesRequest;

namespace BranoRel.Api.Controllers;

/// <summary>
/// Imports Tally Prime "Masters" XML exports — Chart of Accounts (groups +
/// ledgers), stock items, and voucher types — and vouchers into the ERP
/// database, and audits ERP data against Tally. Files are uploaded as a
/// <c>multipart/form-data</c> section named <c>file</c>. Every route carries
/// the company id.
/// </summary>
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/companies/{companyId:guid}/tally-import")]
[Authorize]
public class TallyImportController : BaseApiController
{
    // A generous per-request body cap — covers a full year of voucher exports
    // in a single XML file. Kestrel's default (30 MB) is far smaller.
    private const long MaxUploadBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// The context is used only to write TallySyncLog rows. All import and audit work goes through
    /// Mediator.
    /// </summary>
    private readonly IApplicationDbContext _db;

    public TallyImportController(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>Imports Chart of Accounts + stock item + voucher type masters from a Tally XML export.</summary>
    [HttpPost("masters")]
    [HasPermission("DataImport.Manage")]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes)]
    [ProducesResponseType(typeof(TallyMastersImportResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyMastersImportResultDto>> ImportMasters(
        Guid companyId, IFormFile file, [FromQuery] bool? ledgerOnly, CancellationToken ct)
    {
        var tempPath = await SaveToTempFileAsync(file, ct);
        if (tempPath is null)
            return BadRequest("Upload a Tally XML export file (masters).");

        try
        {
            // ledgerOnly is passed on as given, including null; this controller sets no default
            // for it.
            var result = await Mediator.Send(new ImportTallyMastersCommand(companyId, tempPath, ledgerOnly), ct);
            try
            {
                // Persist a log row for this masters import run (best-effort —
                // never surfaces an error to the caller).
                var trigger = Request.Headers.ContainsKey("X-Connector-Run") ? "Connector" : "ManualUpload";
                var log = new TallySyncLog(companyId, trigger, "Masters");
                // Only the Created counts go into importedCount. The Updated counts appear only in
                // details and never affect the status.
                var importedCount = result.GroupsCreated + result.UnitsCreated + result.LedgersCreated + result.StockItemsCreated;
                var skippedCount = result.GroupsSkipped + result.UnitsSkipped + result.LedgersSkipped + result.StockItemsSkipped;
                // For example, 3 groups created and 1 ledger skipped gives imported 3, skipped 1
                // and status Partial. Updates alone with no skips give Success.
                var status = skippedCount == 0 ? "Success" : "Partial";
                var details = JsonSerializer.Serialize(new
                {
                    result.GroupsCreated, result.UnitsCreated, result.LedgersCreated, result.StockItemsCreated,
                    result.LedgersUpdated, result.StockItemsUpdated, result.Warnings,
                });
                log.Complete(status, importedCount, skippedCount, 0, 0, null, details);
                _db.TallySyncLogs.Add(log);
                await _db.SaveChangesAsync(ct);
            }
            catch
            {
                // Logging is best-effort — never bubble persistence problems up.
            }
            return Ok(result);
        }
        catch (Exception ex)
        {
            // Persist a log row for a failed masters import. Best-effort — the
            // original exception is re-thrown regardless, so the caller still
            // sees the failure.
            try
            {
                var trigger = Request.Headers.ContainsKey("X-Connector-Run") ? "Connector" : "ManualUpload";
                var log = new TallySyncLog(companyId, trigger, "Masters");
                var errorDetails = JsonSerializer.Serialize(new { error = ex.Message, innerError = ex.InnerException?.Message, stackTrace = ex.StackTrace });
                log.Complete("Failed", 0, 0, 0, 0, ex.Message, errorDetails);
                _db.TallySyncLogs.Add(log);
                // This uses CancellationToken.None because the failure being logged may itself be
                // a cancellation; passing ct would abort this write too, and no log row would be
                // stored.
                await _db.SaveChangesAsync(CancellationToken.None);
            }
            catch
            {
                // Logging is best-effort — never bubble persistence problems up.
            }
            // A bare throw rethrows the original exception with its stack trace after the log
            // attempt, whether or not that attempt succeeded.
            throw;
        }
        finally
        {
            // Runs on success, on failure and on the early returns inside try. The log writes come
            // before it, so the file is deleted only after the command and logging are done.
            TryDeleteTempFile(tempPath);
        }
    }

    /// <summary>
    /// Analyzes a Tally XML voucher export and returns the analysis.
    /// Writes no import log.
    /// </summary>
    [HttpPost("vouchers/analyze")]
    [HasPermission("DataImport.Manage")]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes)]
    [ProducesResponseType(typeof(TallyVouchersAnalysisDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyVouchersAnalysisDto>> AnalyzeVouchers(
        Guid companyId, IFormFile file, CancellationToken ct)
    {
        var tempPath = await SaveToTempFileAsync(file, ct);
        if (tempPath is null)
            return BadRequest("Upload a Tally XML export file (vouchers).");

        try
        {
            // This route writes no log row, so its only side effect is the temp file, which the
            // finally block removes.
            var result = await Mediator.Send(new AnalyzeTallyVouchersCommand(companyId, tempPath), ct);
            return Ok(result);
        }
        finally
        {
            TryDeleteTempFile(tempPath);
        }
    }

    /// <summary>Imports vouchers from a Tally XML export.</summary>
    [HttpPost("vouchers")]
    [HasPermission("DataImport.Manage")]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes)]
    [ProducesResponseType(typeof(TallyVouchersImportResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyVouchersImportResultDto>> ImportVouchers(
        Guid companyId, IFormFile file,
        [FromQuery] DateOnly? auditFrom, [FromQuery] DateOnly? auditTo, [FromQuery] string? audit,
        [FromQuery] bool? ledgerOnly,
        CancellationToken ct)
    {
        var tempPath = await SaveToTempFileAsync(file, ct);
        if (tempPath is null)
            return BadRequest("Upload a Tally XML export file (vouchers).");

        try
        {
            // Report mode needs audit=report (case-insensitive) and both dates. Anything less, for
            // example audit=report with only auditFrom, silently falls back to Continue.
            var mode = string.Equals(audit, "report", StringComparison.OrdinalIgnoreCase) && auditFrom.HasValue && auditTo.HasValue
                ? TallyAuditMode.Report
                : TallyAuditMode.Off;
            var result = await Mediator.Send(new ImportTallyVouchersCommand(companyId, tempPath, auditFrom, auditTo, mode, ledgerOnly), ct);
            try
            {
                // Persist a log row for this voucher import run (best-effort —
                // never surfaces an error to the caller).
                var trigger = Request.Headers.ContainsKey("X-Connector-Run") ? "Connector" : "ManualUpload";
                var log = new TallySyncLog(companyId, trigger, "Vouchers");
                // Success needs both zero rejections and a complete batch. For example, 0 rejected
                // with BatchComplete false is still logged as Partial.
                var status = result.VouchersRejected == 0 && result.BatchComplete ? "Success" : "Partial";
                var details = JsonSerializer.Serialize(new
                {
                    result.VouchersFound,
                    result.VouchersCreated,
                    result.VouchersAlreadyImported,
                    result.VouchersRejected,
                    result.VouchersIgnoredEmpty,
                    result.LedgerOnlyApplied,
                    result.VouchersExcludedLedgerOnly,
                    result.LedgerOnlyVouchersConverted,
                    result.LedgerOnlyVouchersCancelled,
                    result.VouchersSkipped,
                    DuplicateVoucherCount = result.ErpAudit is null ? (int?)null : result.ErpAudit.ExtraDuplicates + result.ErpAudit.ExtraNotInTally,
                    result.BatchComplete,
                    result.IncompleteReason,
                    result.DebitTotalFound,
                    result.DebitTotalInErp,
                    result.VoucherTypesCreated,
                    result.VouchersModifiedInTallyNotSynced,
                    result.VouchersAlteredFromTally,
                    result.Warnings,
                    result.SkippedDetails,
                });
                // Voucher runs fill the third and fourth count positions and leave the first two
                // at 0. Masters runs do the reverse (see the masters log call).
                log.Complete(status, 0, 0, result.VouchersCreated, result.VouchersSkipped, null, details);
                _db.TallySyncLogs.Add(log);
                await _db.SaveChangesAsync(ct);
            }
            catch
            {
                // Logging is best-effort — never bubble persistence problems up.
            }

            // A manual upload that found not a single voucher and completed
            // no range at all is an unreadable file, not a clean import —
            // answered with a 400 rather than a misleading zero-everything
            // success. Connector runs are left untouched.
            if (!Request.Headers.ContainsKey("X-Connector-Run")
                && !result.BatchComplete
                && result.VouchersFound == 0
                && result.VouchersCreated == 0)
            {
                // The log row above has already been saved, so a manual upload rejected here is
                // still logged, as Partial. IncompleteReason is preferred over the generic message
                // when the command supplied one.
                return BadRequest(result.IncompleteReason
                    ?? "The file could not be read as a Tally voucher export.");
            }

            return Ok(result);
        }
        catch (Exception ex)
        {
            // Persist a log row for a failed voucher import. Best-effort — the
            // original exception is re-thrown regardless, so the caller still
            // sees the failure.
            try
            {
                var trigger = Request.Headers.ContainsKey("X-Connector-Run") ? "Connector" : "ManualUpload";
                var log = new TallySyncLog(companyId, trigger, "Vouchers");
                var errorDetails = JsonSerializer.Serialize(new { error = ex.Message, innerError = ex.InnerException?.Message, stackTrace = ex.StackTrace });
                log.Complete("Failed", 0, 0, 0, 0, ex.Message, errorDetails);
                _db.TallySyncLogs.Add(log);
                // This uses CancellationToken.None for the same reason as the masters failure
                // path: a cancelled request must still be able to record its own failure.
                await _db.SaveChangesAsync(CancellationToken.None);
            }
            catch
            {
                // Logging is best-effort — never bubble persistence problems up.
            }
            throw;
        }
        finally
        {
            TryDeleteTempFile(tempPath);
        }
    }

    /// <summary>Returns the ERP voucher range used by the Tally voucher parity audit.</summary>
    [HttpGet("vouchers/parity-audit/range")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyErpVoucherRangeDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyErpVoucherRangeDto>> GetErpVoucherRange(
        Guid companyId, CancellationToken ct)
    {
        var result = await Mediator.Send(new GetTallyErpVoucherRangeQuery(companyId), ct);
        return Ok(result);
    }

    /// <summary>
    /// Cancels ERP vouchers that are not in Tally. The Tally GUIDs of the whole
    /// audited period are required so vouchers that exist in Tally are protected.
    /// </summary>
    [HttpPost("vouchers/parity-audit/cancel")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyParityApplyResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyParityApplyResultDto>> CancelVouchersNotInTally(
        Guid companyId, [FromBody] TallyParityCancelRequest request, CancellationToken ct)
    {
        // An empty list is checked before the 5,000 cap, so a null or empty body gets the "no ids"
        // message rather than the cap message.
        if (request.VoucherIds is null || request.VoucherIds.Count == 0)
            return BadRequest("No voucher ids were given.");
        if (request.VoucherIds.Count > 5000)
            return BadRequest("At most 5,000 vouchers can be cancelled per call.");
        // Rejected here before any command runs; nothing is cancelled without the period's Tally
        // GUIDs.
        if (request.TallyGuids is null || request.TallyGuids.Count == 0)
            return BadRequest("The Tally GUIDs of the whole audited period are required - without them a voucher that exists in Tally cannot be protected.");

        var result = await Mediator.Send(
            new ApplyTallyParityAuditCommand(companyId, request.VoucherIds, request.TallyGuids, request.IncludeManual), ct);
        try
        {
            // This route and the masters audit routes label non-connector runs "Manual". The
            // upload routes use "ManualUpload".
            var trigger = Request.Headers.ContainsKey("X-Connector-Run") ? "Connector" : "Manual";
            var log = new TallySyncLog(companyId, trigger, "ParityAudit");
            // Partial whenever any voucher failed to cancel. The whole result is serialized as the
            // log details.
            log.Complete(result.Failed == 0 ? "Success" : "Partial", 0, 0, 0, 0, null, JsonSerializer.Serialize(result));
            _db.TallySyncLogs.Add(log);
            await _db.SaveChangesAsync(ct);
        }
        catch { }

        return Ok(result);
    }

    /// <summary>
    /// Reports the voucher compare result of a date range back to the ERP:
    /// the Connector compares Tally's export of the range against the ERP's
    /// vouchers and sends back the extras it found.
    /// </summary>
    [HttpPost("vouchers/parity-audit/report")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallyParityReportResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyParityReportResultDto>> ReportParityIssues(
        Guid companyId, [FromBody] TallyParityReportRequest request, CancellationToken ct)
    {
        // The 5,000 cap applies only when Extras is present. A null Extras is not rejected; it
        // becomes an empty list and is still sent.
        if (request.Extras is not null && request.Extras.Count > 5000)
            return BadRequest("At most 5,000 vouchers can be reported per call.");
        var extras = (request.Extras ?? []).ToList();

        var result = await Mediator.Send(
            new ReportTallyParityIssuesCommand(companyId, request.WindowFrom, request.WindowTo, request.Authoritative, extras), ct);
        return Ok(result);
    }

    [HttpGet("sync-issues")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallySyncIssueListDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallySyncIssueListDto>> GetSyncIssues(
        Guid companyId, [FromQuery] string? status = null, [FromQuery] string? kind = null,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, [FromQuery] string? search = null,
        [FromQuery] int skip = 0, [FromQuery] int take = 200, CancellationToken ct = default)
    {
        // skip and take (default 0 and 200) are passed to the query exactly as given.
        var result = await Mediator.Send(new GetTallySyncIssuesQuery(companyId, status, kind, from, to, search, skip, take), ct);
        return Ok(result);
    }

    /// <summary>Applies an action to selected Tally sync issues.</summary>
    [HttpPost("sync-issues/update")]
    [HasPermission("DataImport.Manage")]
    [ProducesResponseType(typeof(TallySyncIssueActionResultDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallySyncIssueActionResultDto>> UpdateSyncIssues(
        Guid companyId, [FromBody] UpdateTallySyncIssuesRequest request, CancellationToken ct)
    {
        var result = await Mediator.Send(
            new UpdateTallySyncIssuesCommand(companyId, request.IssueIds ?? [], request.Action ?? string.Empty, request.Note), ct);
        return Ok(result);
    }

    /// <summary>
    /// Audits the ERP chart of accounts against a Tally XML masters export.
    /// With <c>apply=true</c> the corrections are applied and the run is logged.
    /// </summary>
    [HttpPost("masters/parity-audit")]
    [HasPermission("DataImport.Manage")]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes)]
    [ProducesResponseType(typeof(TallyMastersAuditDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyMastersAuditDto>> AuditMasters(
        Guid companyId, IFormFile file, [FromQuery] bool apply = false, [FromQuery] bool? ledgerOnly = null, CancellationToken ct = default)
    {
        var tempPath = await SaveToTempFileAsync(file, ct);
        if (tempPath is null)
            return BadRequest("Upload a Tally XML export file (masters).");

        try
        {
            var result = await Mediator.Send(new AuditTallyMastersCommand(companyId, tempPath, apply, ledgerOnly), ct);

            // Log the run (best-effort — never surfaces an error to the
            // caller). Store the full per-ledger report.
            if (result.Applied)
            {
                // Only applied runs are logged; a dry audit (apply=false) leaves no log row.
                try
                {
                    var trigger = Request.Headers.ContainsKey("X-Connector-Run") ? "Connector" : "Manual";
                    var log = new TallySyncLog(companyId, trigger, "MastersParityAudit");
                    // The per-row Failed counts are summed across rows. A total of 0 gives
                    // Success, anything else gives Partial.
                    var matched = result.Rows.Sum(r => r.Failed);
                    log.Complete(matched == 0 ? "Success" : "Partial", 0, 0, 0, 0, null, JsonSerializer.Serialize(result.Rows));
                    _db.TallySyncLogs.Add(log);
                    await _db.SaveChangesAsync(ct);
                }
                catch { }
            }

            return Ok(result);
        }
        finally
        {
            TryDeleteTempFile(tempPath);
        }
    }

    /// <summary>
    /// Reads Tally's on-hand stock (quantity and value) from an export and
    /// compares it with the ERP at a cutoff date (today by default). With
    /// <c>apply=true</c> the ERP figures may be adjusted to Tally's, and a
    /// successful adjustment is logged.
    /// </summary>
    [HttpPost("masters/stock-parity-audit")]
    [HasPermission("DataImport.Manage")]
    [DisableRequestSizeLimit]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes)]
    [ProducesResponseType(typeof(TallyStockAuditDto), StatusCodes.Status200OK)]
    public async Task<ActionResult<TallyStockAuditDto>> AuditStock(
        Guid companyId, IFormFile file, [FromQuery] DateOnly? asOf = null, [FromQuery] bool apply = false, CancellationToken ct = default)
    {
        var tempPath = await SaveToTempFileAsync(file, ct);
        if (tempPath is null)
            return BadRequest("Upload a Tally XML export file (stock items with closing balance and value).");

        try
        {
            // When asOf is omitted, the cutoff is BusinessClock.Today.
            var cutoff = asOf ?? BusinessClock.Today;
            var result = await Mediator.Send(new AuditTallyStockCommand(companyId, tempPath, cutoff, apply), ct);

            // Log a successful adjust-run (best-effort — never surfaces an
            // error to the caller).
            if (result.OverrideApplied)
            {
                // A log row is written only when the command reports OverrideApplied. Read-only
                // audits and apply runs that changed nothing write none.
                try
                {
                    // This status is always "Success"; this route records no Partial or Failed
                    // rows.
                    var trigger = Request.Headers.ContainsKey("X-Connector-Run") ? "Connector" : "Manual";
                    var log = new TallySyncLog(companyId, trigger, "StockParityAudit");
                    log.Complete("Success", 0, 0, 0, 0, null,
                        JsonSerializer.Serialize(new
                        {
                            result.AsOfDate,
                            result.TallyTotalValue,
                            result.ErpTotalValue,
                            result.QuantityMismatched,
                            result.ValueMismatched,
                        }));
                    _db.TallySyncLogs.Add(log);
                    await _db.SaveChangesAsync(ct);
                }
                catch { }
            }

            return Ok(result);
        }
        finally
        {
            TryDeleteTempFile(tempPath);
        }
    }

    /// <summary>
    /// Copies the request's upload stream to a fresh temp file — the commands
    /// work on a file path, not the request body. Returns null when no file
    /// was uploaded or it exceeds <see cref="MaxUploadBytes"/>.
    ///
    /// The caller OWNS the returned path's cleanup: it must always call
    /// <see cref="TryDeleteTempFile"/> in a <c>finally</c> block.
    /// </summary>
    private static async Task<string?> SaveToTempFileAsync(IFormFile file, CancellationToken ct)
    {
        // A missing or empty upload returns null the same way as an oversized one, and every
        // caller turns null into a 400. No temp file exists in that case, so there is nothing to
        // delete.
        if (file is null || file.Length == 0 || file.Length > MaxUploadBytes)
            return null;
        // The GUID in "N" form (32 hex digits, no dashes) gives every request its own file name,
        // so concurrent uploads never share or overwrite a temp path.
        var tempPath = Path.Combine(Path.GetTempPath(), $"tally-import-{Guid.NewGuid():N}.xml");
        await using var source = file.OpenReadStream();
        // The destination stream is disposed before the path is returned, so the copy is flushed
        // and the file handle released before the command opens it. FileShare.None keeps other
        // readers out while it is being written.
        await using (var destination = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            await source.CopyToAsync(destination, ct);
        return tempPath;
    }

    private static void TryDeleteTempFile(string path)
    {
        // File.Delete does not throw when the file is already gone, so a second delete of the same
        // path is harmless.
        try { System.IO.File.Delete(path); }
        catch (Exception)
        {
            // A leftover .xml in the temp folder costs disk space only.
        }
    }
}
