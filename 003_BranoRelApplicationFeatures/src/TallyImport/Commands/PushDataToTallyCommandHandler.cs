/*
 * Exports a company's accounting data to a Tally server and records the outcome. Handle finds the
 * company and its optional sync configuration, then pushes masters, vouchers, or masters followed
 * by vouchers. Each part is split into batches that are sent to the client service one after
 * another, with a short pause between them. The per-batch counts are summed into one push result,
 * which is written onto the configuration row, turned into a diagnostic JSON block and an audit
 * log row, and persisted by a single SaveChangesAsync before the result DTO is built. If the XML
 * service or the Tally client throws, the exception leaves Handle before that save, so no outcome
 * or log row is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>Handles the command that pushes data from our database to Tally Prime.</summary>
public class PushDataToTallyCommandHandler : IRequestHandler<PushDataToTallyCommand, TallyExportExecutionResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ITallyXmlExportService _xmlExportService;
    private readonly ITallyClientService _tallyClient;
    private readonly ILogger<PushDataToTallyCommandHandler> _logger;

    public PushDataToTallyCommandHandler(
        IApplicationDbContext db,
        ITallyXmlExportService xmlExportService,
        ITallyClientService tallyClient,
        ILogger<PushDataToTallyCommandHandler> logger)
    {
        _db = db;
        _xmlExportService = xmlExportService;
        _tallyClient = tallyClient;
        _logger = logger;
    }

    /// <summary>
    /// Chooses the flow by ExportType, compared case-insensitively: "Masters" and "Vouchers" each
    /// run alone, and any other value runs both in order, masters first. Every path ends the same
    /// way: record the outcome on the config, build diagnostics, add the audit row, save once and
    /// return the DTO.
    /// </summary>
    public async Task<TallyExportExecutionResultDto> Handle(PushDataToTallyCommand command, CancellationToken cancellationToken)
    {
        // An unknown company id stops the export with NotFoundException before anything is
        // generated or pushed.
        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == command.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Company), command.CompanyId);

        // Loaded without AsNoTracking, so the change RecordOutcome makes is picked up by the final
        // save. The row may be absent, and every later use copes with null: batch settings fall
        // back to built-in defaults and the outcome write is skipped.
        var config = await _db.TallySyncConfigurations
            .FirstOrDefaultAsync(c => c.CompanyId == command.CompanyId, cancellationToken);

        // Without a configured server URL, the push goes to a fixed local default.
        string tallyUrl = config?.TallyServerUrl ?? "http://localhost:9009";

        _logger.LogInformation("Processing Tally Export for company {CompanyId}, ExportType: {Type}", command.CompanyId, command.Request.ExportType);

        if (command.Request.ExportType.Equals("Masters", StringComparison.OrdinalIgnoreCase))
        {
            var result = await PushMastersInBatchesAsync(command, tallyUrl, config, cancellationToken);
            // Must run before the save below, because it only changes the config entity in memory.
            RecordOutcome(config, result.PushResult);
            var diagnosticJson = GenerateDiagnosticLogJson(company.Id, company.Name, command.Request, result.PushResult, result.Batches);
            await RecordSyncLogAsync(command.CompanyId, command.Request.ExportType, result.PushResult, diagnosticJson, cancellationToken);
            // One save persists both the config outcome and the newly added log row.
            await _db.SaveChangesAsync(cancellationToken);
            return BuildResultDto(result.PushResult, "Masters", result.Batches, diagnosticJson);
        }
        
        if (command.Request.ExportType.Equals("Vouchers", StringComparison.OrdinalIgnoreCase))
        {
            var result = await PushVouchersInBatchesAsync(command, tallyUrl, config, cancellationToken);
            RecordOutcome(config, result.PushResult);
            var diagnosticJson = GenerateDiagnosticLogJson(company.Id, company.Name, command.Request, result.PushResult, result.Batches);
            await RecordSyncLogAsync(command.CompanyId, command.Request.ExportType, result.PushResult, diagnosticJson, cancellationToken);
            await _db.SaveChangesAsync(cancellationToken);
            return BuildResultDto(result.PushResult, "Vouchers", result.Batches, diagnosticJson);
        }

        // Else both
        _logger.LogInformation("Step 1/2: Generating and pushing Masters to Tally in batches...");
        // The two parts run in sequence, and nothing checks the masters result in between, so
        // vouchers are pushed even if masters reported errors.
        var mastersPushResult = await PushMastersInBatchesAsync(command, tallyUrl, config, cancellationToken);

        _logger.LogInformation("Step 2/2: Generating and pushing Vouchers to Tally in batches...");
        var vouchersPushResult = await PushVouchersInBatchesAsync(command, tallyUrl, config, cancellationToken);

        // Combine results
        bool allSuccess = mastersPushResult.PushResult.Success && vouchersPushResult.PushResult.Success;
        int totalCreated = mastersPushResult.PushResult.Created + vouchersPushResult.PushResult.Created;
        int totalAltered = mastersPushResult.PushResult.Altered + vouchersPushResult.PushResult.Altered;
        int totalErrors = mastersPushResult.PushResult.Errors + vouchersPushResult.PushResult.Errors;
        // Line errors from both parts are merged and deduplicated, and batches keep their order,
        // masters first.
        var combinedLineErrors = mastersPushResult.PushResult.LineErrors.Concat(vouchersPushResult.PushResult.LineErrors).Distinct().ToList();
        var combinedBatches = mastersPushResult.Batches.Concat(vouchersPushResult.Batches).ToList();
        // Success needs both parts clean, the counts are summed, and the two summaries become
        // labelled sections of one text.
        var combinedResult = new TallyPushResult(
            allSuccess,
            totalCreated,
            totalAltered,
            mastersPushResult.PushResult.Deleted + vouchersPushResult.PushResult.Deleted,
            totalErrors,
            mastersPushResult.PushResult.Exceptions + vouchersPushResult.PushResult.Exceptions,
            combinedLineErrors,
            $"--- Masters Response ---\n{mastersPushResult.PushResult.RawResponse}\n\n--- Vouchers Response ---\n{vouchersPushResult.PushResult.RawResponse}"
        );

        // The combined result is written to the config once, not once per part.
        RecordOutcome(config, combinedResult);

        var combinedDiagnosticJson = GenerateDiagnosticLogJson(company.Id, company.Name, command.Request, combinedResult, combinedBatches);
        // Passing the vouchers' created count lets the log split the combined total. For example,
        // with 40 masters and 60 vouchers created, Created is 100, so the log records 100 − 60 =
        // 40 masters and 60 vouchers.
        await RecordSyncLogAsync(command.CompanyId, "All", combinedResult, combinedDiagnosticJson, cancellationToken, vouchersPushResult.PushResult.Created);
        
        await _db.SaveChangesAsync(cancellationToken);
        return BuildResultDto(combinedResult, "All", combinedBatches, combinedDiagnosticJson);
    }

    /// <summary>
    /// Generates masters in configurable batches and pushes each to Tally.
    /// </summary>
    private async Task<TallyExportBatchExecutionResult> PushMastersInBatchesAsync(
        PushDataToTallyCommand command,
        string tallyUrl,
        TallySyncConfiguration? config,
        CancellationToken cancellationToken)
    {
        // A positive batch size on the request wins; otherwise the config's ExportBatchSize is
        // used, or 200 when there is no config or the value is null. For example, a request size
        // of 0 with a config value of 50 gives 50.
        var batchSize = command.Request.BatchSize is > 0
            ? command.Request.BatchSize.Value
            : config?.ExportBatchSize ?? 200;

        // The XML service does the splitting, and each returned string is sent to Tally as one
        // request.
        var xmlBatches = await _xmlExportService.GenerateMastersXmlBatchesAsync(
            command.CompanyId,
            batchSize,
            command.Request.WithoutInventory,
            cancellationToken,
            Scope(command));

        _logger.LogInformation(
            "Pushing Masters to Tally in {TotalBatches} batch(es) (Max Chunk: {BatchSize})...",
            xmlBatches.Count,
            batchSize);

        // These are running totals across batches; the per-batch DTOs keep each batch's own
        // figures.
        int totalCreated = 0, totalAltered = 0, totalDeleted = 0, totalErrors = 0, totalExceptions = 0;
        var allLineErrors = new List<string>();
        var batchResultLines = new List<string>();
        var perBatch = new List<TallyExportBatchDetailDto>();

        for (int index = 0; index < xmlBatches.Count; index++)
        {
            var xml = xmlBatches[index];
            int batchNumber = index + 1;
            
            _logger.LogInformation(
                "Pushing Masters batch {Batch}/{TotalBatches} ({Length} bytes) to Tally at {Url}...",
                batchNumber,
                xmlBatches.Count,
                xml.Length,
                tallyUrl);

            // Batches are pushed strictly one after another. An exception here ends the loop and
            // the whole handler, with nothing summed or saved.
            var pushResult = await _tallyClient.PushImportDataToTallyAsync(tallyUrl, xml, cancellationToken);

            totalCreated += pushResult.Created;
            totalAltered += pushResult.Altered;
            totalDeleted += pushResult.Deleted;
            totalErrors += pushResult.Errors;
            totalExceptions += pushResult.Exceptions;

            if (pushResult.LineErrors.Count > 0)
            {
                allLineErrors.AddRange(pushResult.LineErrors);
            }

            var batchSummary = $"Masters batch {batchNumber}/{xmlBatches.Count}: Created={pushResult.Created}, Altered={pushResult.Altered}, Errors={pushResult.Errors}";
            batchResultLines.Add(batchSummary);
            _logger.LogInformation(
                "Masters batch {Batch}/{TotalBatches} response: Created={Created}, Altered={Altered}, Errors={Errors}",
                batchNumber,
                xmlBatches.Count,
                pushResult.Created,
                pushResult.Altered,
                pushResult.Errors);
            // The size field here carries the configured chunk size, not the number of records in
            // this batch, and masters carry no sample vouchers.
            perBatch.Add(new TallyExportBatchDetailDto(
                batchNumber,
                xmlBatches.Count,
                "Masters",
                "Master Records (Groups, Ledgers, Items, Units)",
                batchSize,
                pushResult.Created,
                pushResult.Altered,
                pushResult.Errors,
                pushResult.Exceptions,
                pushResult.Success,
                pushResult.LineErrors,
                null,
                pushResult.RawResponse));

            // The pause happens only between batches, so a single batch incurs no delay;
            // cancellation during the pause throws.
            if (batchNumber < xmlBatches.Count)
            {
                await Task.Delay(150, cancellationToken);
            }
        }

        // Overall success comes from the summed error and exception counts, not from each batch's
        // Success flag, so zero batches yield success with all counts at zero. RawResponse holds
        // the per-batch summary lines, not Tally's replies.
        return new TallyExportBatchExecutionResult(
            new TallyPushResult(
                totalErrors == 0 && totalExceptions == 0,
                totalCreated,
                totalAltered,
                totalDeleted,
                totalErrors,
                totalExceptions,
                allLineErrors.Distinct().ToList(),
                string.Join("\n", batchResultLines)),
            perBatch);
    }

    /// <summary>
    /// Returns a scope only when at least one branch id or a non-blank Tally company name is given;
    /// otherwise the XML service receives null. Both values are passed as they are, so a name-only
    /// scope carries null or empty branch ids.
    /// </summary>
    private static TallyExportScope? Scope(PushDataToTallyCommand command) =>
        (command.Request.BranchIds is { Count: > 0 } || !string.IsNullOrWhiteSpace(command.Request.TallyCompanyName))
            ? new TallyExportScope(command.Request.BranchIds, command.Request.TallyCompanyName)
            : null;

    /// <summary>
    /// Fetches pending vouchers, generates XML per configurable voucher-count batch, and pushes each to Tally with delay.
    /// </summary>
    private async Task<TallyExportBatchExecutionResult> PushVouchersInBatchesAsync(
        PushDataToTallyCommand command,
        string tallyUrl,
        TallySyncConfiguration? config,
        CancellationToken cancellationToken)
    {
        // The base filter is the command's company and every status except Draft; each filter
        // below only narrows it.
        var vouchersQuery = _db.Vouchers.AsNoTracking().Where(v => v.CompanyId == command.CompanyId && v.Status != VoucherStatus.Draft);

        if (command.Request.WithoutInventory)
        {
            // When inventory is left out, only vouchers with at least one line are kept.
            vouchersQuery = vouchersQuery.Where(v => v.Lines.Any());
        }

        // When specific branches were chosen, restrict to those branches' rows, plus entries without a
        // BranchId when the company's HQ branch is among them — still only for the active company.
        var branchIds = command.Request.BranchIds;
        if (branchIds != null && branchIds.Count > 0)
        {
            var ids = branchIds.ToList();
            // Looks up the company's headquarters branch id, which is null when no branch is
            // marked as headquarters.
            var hqBranchId = await _db.Branches.AsNoTracking()
                .Where(b => b.CompanyId == command.CompanyId && b.IsHeadquarters)
                .Select(b => (Guid?)b.Id)
                .FirstOrDefaultAsync(cancellationToken);
            // For example, choosing branch A and HQ includes vouchers of A, vouchers of HQ and
            // vouchers with no branch, while choosing only A leaves out branchless vouchers.
            var withHq = hqBranchId.HasValue && ids.Contains(hqBranchId.Value);
            vouchersQuery = vouchersQuery.Where(v =>
                (v.BranchId != null && ids.Contains(v.BranchId.Value)) ||
                (withHq && v.BranchId == null));
        }

        // VoucherIds overrides the date window.
        if (command.Request.VoucherIds != null && command.Request.VoucherIds.Count > 0)
        {
            // Explicit ids bypass the posted-only, system-user and date filters below, but still
            // pass the company, non-draft, inventory and branch filters above.
            vouchersQuery = vouchersQuery.Where(v => command.Request.VoucherIds.Contains(v.Id));
        }
        else
        {
            // Skip system-seeded (Tally-import) entries and rows with neither a creator nor a branch.
            var systemUserId = SystemUsers.TallyImportUserId;
            vouchersQuery = vouchersQuery.Where(v => v.CreatedByUserId != systemUserId && (v.CreatedByUserId != null || v.BranchId != null));
            vouchersQuery = vouchersQuery.Where(v => v.Status == VoucherStatus.Posted); // posted only
            if (command.Request.FromDate.HasValue)
            {
                // DateOnly.FromDateTime drops the time, so both bounds compare by calendar date
                // and are inclusive.
                var fDate = DateOnly.FromDateTime(command.Request.FromDate.Value);
                vouchersQuery = vouchersQuery.Where(v => v.VoucherDate >= fDate);
            }
            if (command.Request.ToDate.HasValue)
            {
                var tDate = DateOnly.FromDateTime(command.Request.ToDate.Value);
                vouchersQuery = vouchersQuery.Where(v => v.VoucherDate <= tDate);
            }
        }

        // Ordering by date and then by number fixes the push order and the order inside each
        // batch.
        var orderedQuery = vouchersQuery.OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber);
        // Only the fields needed for batching and labels are loaded; a voucher without a type is
        // labelled "Journal" in the sample text.
        var candidates = await orderedQuery.Select(v => new {
            v.Id,
            v.VoucherNumber,
            v.VoucherDate,
            VoucherTypeName = v.VoucherType != null ? v.VoucherType.Name : "Journal"
        }).ToListAsync(cancellationToken);

        // An empty selection counts as success with zero totals and no batches, and no request
        // reaches Tally.
        if (candidates.Count == 0)
        {
            return new TallyExportBatchExecutionResult(
                new TallyPushResult(true, 0, 0, 0, 0, 0, Array.Empty<string>(), "No vouchers found to export."),
                Array.Empty<TallyExportBatchDetailDto>());
        }

        // Unlike masters, a stored size is used only when it is positive, so the chunk size here
        // is always at least 1 and the chunking loops below always advance; the default is 100.
        int batchSize = command.Request.BatchSize is > 0 ? command.Request.BatchSize.Value : (config?.ExportBatchSize is int storedSize && storedSize > 0 ? storedSize : 100);
        // A positive request value wins, then the config value, then 15. A config value of zero or
        // less leads to the count-only chunking in the else branch.
        int batchDays = command.Request.BatchDays is > 0 ? command.Request.BatchDays.Value : (config?.ExportBatchDays ?? 15);

        var candidateIds = candidates.Select(v => v.Id).ToList();

        int totalCreated = 0, totalAltered = 0, totalDeleted = 0, totalErrors = 0, totalExceptions = 0;
        var allLineErrors = new List<string>();
        var batchResultLines = new List<string>();
        var perBatch = new List<TallyExportBatchDetailDto>();

        var idBatches = new List<List<Guid>>();
        // Groups vouchers into windows of batchDays calendar days that start at the first
        // voucher's date, then cuts each window into chunks of at most batchSize. For example,
        // with 15 days and a size of 100: a first voucher on day 1 opens the window of days 1–15;
        // 230 vouchers in it give chunks of 100, 100 and 30; a voucher on day 20 then opens days
        // 20–34.
        if (batchDays > 0)
        {
            var voucherDateMap = candidates.ToDictionary(v => v.Id, v => v.VoucherDate);
            // Every candidate id is in the map, so each id sorts by its own date, and the stable
            // OrderBy keeps the voucher-number order within a date.
            var orderedIds = candidateIds.OrderBy(id => voucherDateMap.TryGetValue(id, out var d) ? d : DateOnly.MinValue).ToList();

            // Candidates is non-empty at this point, so First succeeds and the first window starts
            // at the earliest voucher date.
            var rangeStart = voucherDateMap.TryGetValue(orderedIds.First(), out var firstDate) ? firstDate : DateOnly.MinValue;
            var rangeEnd = rangeStart.AddDays(batchDays - 1);

            var currentWindowIds = new List<Guid>();
            foreach (var id in orderedIds)
            {
                var currentVDate = voucherDateMap.TryGetValue(id, out var vd) ? vd : rangeStart;
                // A new window starts at the date of the first voucher past the current end, not
                // the day after that end, so days without vouchers never produce empty batches.
                if (currentVDate > rangeEnd && currentWindowIds.Count > 0)
                {
                    for (int i = 0; i < currentWindowIds.Count; i += batchSize)
                    {
                        idBatches.Add(currentWindowIds.Skip(i).Take(batchSize).ToList());
                    }
                    currentWindowIds = new List<Guid>();
                    rangeStart = currentVDate;
                    rangeEnd = rangeStart.AddDays(batchDays - 1);
                }
                currentWindowIds.Add(id);
            }

            // Flushes the last window, which the loop never closes on its own.
            if (currentWindowIds.Count > 0)
            {
                for (int i = 0; i < currentWindowIds.Count; i += batchSize)
                {
                    idBatches.Add(currentWindowIds.Skip(i).Take(batchSize).ToList());
                }
            }
        }
        else
        {
            // Without a day window, the ordered ids are only cut into fixed-size chunks: 250 ids
            // with a size of 100 give 100, 100 and 50.
            for (int i = 0; i < candidateIds.Count; i += batchSize)
            {
                idBatches.Add(candidateIds.Skip(i).Take(batchSize).ToList());
            }
        }

        int totalBatches = idBatches.Count;
        _logger.LogInformation(
            "Pushing {Count} vouchers in {TotalBatches} batches (Window: {BatchDays} days, Max Chunk: {BatchSize}) to Tally...",
            candidateIds.Count,
            totalBatches,
            batchDays,
            batchSize);

        // Maps each id to its loaded fields for the per-batch labels.
        var candidateMap = candidates.ToDictionary(v => v.Id);
        for (int index = 0; index < totalBatches; index++)
        {
            var idChunk = idBatches[index];
            int batchNumber = index + 1;
            // Chunks are built from candidate ids, so every id is found and a chunk is never
            // empty; the MinValue fallbacks below apply only otherwise.
            var chunkCandidates = idChunk.Where(candidateMap.ContainsKey).Select(id => candidateMap[id]).ToList();
            var minDate = chunkCandidates.Count > 0 ? chunkCandidates.Min(v => v.VoucherDate) : DateOnly.MinValue;
            var maxDate = chunkCandidates.Count > 0 ? chunkCandidates.Max(v => v.VoucherDate) : DateOnly.MinValue;
            // A chunk whose vouchers share one day is labelled with that single date; otherwise
            // the label is the earliest and latest dates joined by "to".
            var dateRange = minDate == maxDate ? minDate.ToString("dd MMM yyyy") : $"{minDate:dd MMM yyyy} to {maxDate:dd MMM yyyy}";
            // Up to six vouchers per batch are described for the UI; this text goes only into the
            // batch DTO.
            var sampleVouchers = chunkCandidates.Take(6)
                .Select(v => $"{v.VoucherNumber} ({v.VoucherTypeName}, {v.VoucherDate:dd/MM/yyyy})")
                .ToList();

            _logger.LogInformation(
                "Generating batch {Batch}/{TotalBatches} ({Count} vouchers, {DateRange})...",
                batchNumber, totalBatches, idChunk.Count, dateRange);

            // Each chunk's XML is generated from its id list just before it is pushed, using the
            // same scope as for masters.
            var xml = await _xmlExportService.GenerateVouchersXmlAsync(command.CompanyId, null, null, idChunk, command.Request.WithoutInventory, null, false, cancellationToken, Scope(command));

            _logger.LogInformation("Pushing batch {Batch}/{TotalBatches} ({Length} bytes) to Tally...", batchNumber, totalBatches, xml.Length);

            // As with masters, an exception here ends the export before anything is saved.
            var pushResult = await _tallyClient.PushImportDataToTallyAsync(tallyUrl, xml, cancellationToken);

            totalCreated += pushResult.Created;
            totalAltered += pushResult.Altered;
            totalDeleted += pushResult.Deleted;
            totalErrors += pushResult.Errors;
            totalExceptions += pushResult.Exceptions;

            if (pushResult.LineErrors.Count > 0)
            {
                allLineErrors.AddRange(pushResult.LineErrors);
            }

            var batchSummary = $"Batch {batchNumber}/{totalBatches} ({idChunk.Count} vouchers, {dateRange}): Created={pushResult.Created}, Altered={pushResult.Altered}, Errors={pushResult.Errors}";
            batchResultLines.Add(batchSummary);
            _logger.LogInformation(
                "Batch {Batch}/{TotalBatches} response: Created={Created}, Altered={Altered}, Errors={Errors}",
                batchNumber,
                totalBatches,
                pushResult.Created,
                pushResult.Altered,
                pushResult.Errors);
            perBatch.Add(new TallyExportBatchDetailDto(
                batchNumber,
                totalBatches,
                "Vouchers",
                dateRange,
                idChunk.Count,
                pushResult.Created,
                pushResult.Altered,
                pushResult.Errors,
                pushResult.Exceptions,
                pushResult.Success,
                pushResult.LineErrors,
                sampleVouchers,
                pushResult.RawResponse));

            // Delay between batches to allow Tally to process (except last batch)
            if (batchNumber < totalBatches)
            {
                await Task.Delay(150, cancellationToken);
            }
        }

        // The totals are aggregated as for masters: success comes from the summed counts, errors
        // are deduplicated, and the summary lines serve as RawResponse.
        return new TallyExportBatchExecutionResult(
            new TallyPushResult(
                totalErrors == 0 && totalExceptions == 0,
                totalCreated,
                totalAltered,
                totalDeleted,
                totalErrors,
                totalExceptions,
                allLineErrors.Distinct().ToList(),
                string.Join("\n", batchResultLines)),
            perBatch);
    }

    /// <summary>Writes the last-export outcome onto the live config row (Push-Data-to-Tally tab).</summary>
    private static void RecordOutcome(TallySyncConfiguration? config, TallyPushResult result)
    {
        // Without a config row there is nothing to update, but the caller still writes the audit
        // log.
        if (config == null)
        {
            return;
        }
        // The message is the first Tally line error, else a count of errors, else null. A failure
        // caused only by exceptions is therefore recorded as Failed with a null message.
        string? message = result.LineErrors.FirstOrDefault()
            ?? (result.Errors > 0 ? $"{result.Errors} errors returned by Tally" : null);
        
        config.RecordExportOutcome(result.Success ? "Success" : "Failed", message);
    }

    /// <summary>Writes a permanent audit row to TallySyncLogs for the export operations; for "All", <paramref name="vouchersCreated"/> is the vouchers' part of the combined created count.</summary>
    private async Task RecordSyncLogAsync(Guid companyId, string exportType, TallyPushResult result, string detailsJson, CancellationToken cancellationToken, int vouchersCreated = 0)
    {
        // A failure while building or adding the log row is logged as a warning and swallowed, so
        // the export result is still returned; the save happens in Handle, outside this guard.
        try
        {
            var log = new TallySyncLog(companyId, "ManualExport", exportType);
            // Status is Success when there were no errors or exceptions, Partial when anything was
            // still created or altered, and Failed otherwise. For "Vouchers" the masters count is
            // 0 and the vouchers count is Created; the other numeric arguments are passed as 0.
            log.Complete(
                result.Success ? "Success" : (result.Created > 0 || result.Altered > 0 ? "Partial" : "Failed"),
                exportType == "Masters" || exportType == "All" ? result.Created - vouchersCreated : 0,
                0,
                exportType == "Vouchers" ? result.Created : exportType == "All" ? vouchersCreated : 0,
                0,
                result.LineErrors.FirstOrDefault() ?? (result.Errors > 0 ? $"{result.Errors} error(s) during export" : null),
                detailsJson);
            await _db.TallySyncLogs.AddAsync(log, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save TallySyncLog audit entry.");
        }
    }

    /// <summary>Generates a clean diagnostic JSON log block of the export/push outcome for UI inspection.</summary>
    private static string GenerateDiagnosticLogJson(
        Guid companyId,
        string companyName,
        PushToTallyRequestDto request,
        TallyPushResult result,
        IReadOnlyList<TallyExportBatchDetailDto> batches)
    {
        // The timestamp is UTC in the round-trip "o" format.
        var timestamp = DateTime.UtcNow.ToString("o");
        // The anonymous object defines the JSON shape: request dates are shortened to
        // year-month-day, and every batch DTO is serialized in full, raw responses included.
        var diagnosticObj = new
        {
            Timestamp = timestamp,
            CompanyInfo = new
            {
                Id = companyId,
                Name = companyName
            },
            request.ExportType,
            ExportRequest = new
            {
                FromDate = request.FromDate?.ToString("yyyy-MM-dd"),
                ToDate = request.ToDate?.ToString("yyyy-MM-dd"),
                request.BatchDays,
                request.BatchSize
            },
            OverallResult = new
            {
                result.Success,
                result.Created,
                result.Altered,
                result.Deleted,
                result.Errors,
                result.Exceptions,
                result.LineErrors
            },
            Batches = batches
        };

        // The output is indented so it reads easily when shown in the UI.
        return System.Text.Json.JsonSerializer.Serialize(diagnosticObj, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Builds the API result DTO for a push outcome.</summary>
    private static TallyExportExecutionResultDto BuildResultDto(
        TallyPushResult pushResult,
        string exportType,
        IReadOnlyList<TallyExportBatchDetailDto> batches,
        string? diagnosticLogJson = null)
    {
        // The message depends on Success, and the failure text quotes only the Errors count, not
        // Exceptions.
        return new TallyExportExecutionResultDto(
            pushResult.Success,
            exportType,
            pushResult.Created,
            pushResult.Altered,
            pushResult.Errors,
            pushResult.LineErrors,
            pushResult.Success
                ? $"Successfully exported to Tally! Created: {pushResult.Created}, Altered/Updated: {pushResult.Altered}"
                : $"Tally import failed with {pushResult.Errors} error(s).",
            pushResult.RawResponse,
            batches,
            diagnosticLogJson);
    }
}
