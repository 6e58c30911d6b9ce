using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Pulls one company's data from Tally now: masters first (so vouchers find their ledgers and
/// items), then vouchers, from Tally's XML server and/or the hot folder as the company's
/// configuration says. Each pull goes through the same import commands as an uploaded file;
/// the run is written to a TallySyncLog and its outcome onto the configuration.
/// </summary>
public class TriggerTallySyncNowCommandHandler : IRequestHandler<TriggerTallySyncNowCommand, TallySyncExecutionResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ITallyClientService _tallyClient;
    private readonly ISender _sender;
    private readonly ILogger<TriggerTallySyncNowCommandHandler> _logger;

    public TriggerTallySyncNowCommandHandler(
        IApplicationDbContext db,
        ITallyClientService tallyClient,
        ISender sender,
        ILogger<TriggerTallySyncNowCommandHandler> logger)
    {
        _db = db;
        _tallyClient = tallyClient;
        _sender = sender;
        _logger = logger;
    }

    /// <summary>Running totals of one sync run.</summary>
    private sealed class Totals
    {
        public int MastersCreated, MastersSkipped, VouchersCreated, VouchersSkipped;
        public bool Partial;
        public readonly List<string> Warnings = [];
        public readonly List<DateBatchSummaryDto> Batches = [];
    }

    public async Task<TallySyncExecutionResultDto> Handle(TriggerTallySyncNowCommand request, CancellationToken cancellationToken)
    {
        if (!await _db.Companies.AsNoTracking().AnyAsync(c => c.Id == request.CompanyId, cancellationToken))
            throw new NotFoundException(nameof(Company), request.CompanyId);

        // Tracked, because the outcome is recorded on it. Without a configuration row the default
        // local Tally endpoint is pulled and no outcome is recorded.
        var config = await _db.TallySyncConfigurations
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId, cancellationToken);

        // "Masters" or "Vouchers" pulls only that half; anything else ("Full") pulls both, each
        // only while the configuration enables it.
        var doMasters = (config?.SyncMastersEnabled ?? true)
                        && !string.Equals(request.SyncType, "Vouchers", StringComparison.OrdinalIgnoreCase);
        var doVouchers = (config?.SyncVouchersEnabled ?? true)
                         && !string.Equals(request.SyncType, "Masters", StringComparison.OrdinalIgnoreCase);

        // The log is saved as Running before anything is pulled, so a run that dies midway is
        // still on record (the auto-sync service closes such leftovers on start).
        var log = new TallySyncLog(request.CompanyId, request.TriggerType, request.SyncType);
        _db.TallySyncLogs.Add(log);
        await _db.SaveChangesAsync(cancellationToken);

        var totals = new Totals();
        try
        {
            var method = config?.SyncMethod ?? TallySyncMethod.DirectHttp;
            if (method != TallySyncMethod.HotFolder)
                await PullFromServerAsync(request, config, doMasters, doVouchers, totals, log, cancellationToken);

            if (method != TallySyncMethod.DirectHttp)
            {
                if (!string.IsNullOrWhiteSpace(config?.HotFolderPath))
                    await PullFromHotFolderAsync(request, config, doMasters, doVouchers, totals, cancellationToken);
                else if (method == TallySyncMethod.HotFolder)
                    throw new InvalidOperationException("No hot folder path is configured for the Tally sync.");
            }

            var status = totals.Partial ? "Partial" : "Success";
            var details = Details(totals, null);
            Reattach(log, config);
            log.Complete(status, totals.MastersCreated, totals.MastersSkipped,
                totals.VouchersCreated, totals.VouchersSkipped, null, details);
            RecordOutcome(request, config, status, null, details);
            await _db.SaveChangesAsync(cancellationToken);

            return Result(request, totals, true, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tally sync ({Trigger}, {SyncType}) failed for company {CompanyId}",
                request.TriggerType, request.SyncType, request.CompanyId);
            var details = Details(totals, ex);
            Reattach(log, config);
            log.Complete("Failed", totals.MastersCreated, totals.MastersSkipped,
                totals.VouchersCreated, totals.VouchersSkipped, ex.Message, details);
            RecordOutcome(request, config, "Failed", ex.Message, details);
            // Not the request's token: a cancelled run must still be able to record itself.
            await _db.SaveChangesAsync(CancellationToken.None);

            return Result(request, totals, false, ex.Message);
        }
    }

    /// <summary>
    /// Reads masters and vouchers from Tally's XML server. A "Full" sync reads everything;
    /// other sync types read only what was altered after the last recorded alter-ids. With a
    /// From date, vouchers come in batches of the configured batch days up to the To date (or
    /// Tally's last voucher date).
    /// </summary>
    private async Task PullFromServerAsync(TriggerTallySyncNowCommand request, TallySyncConfiguration? config,
        bool doMasters, bool doVouchers, Totals totals, TallySyncLog log, CancellationToken ct)
    {
        var url = config?.TallyServerUrl ?? "http://localhost:9009";
        var companyName = config?.TallyCompanyName ?? string.Empty;

        var connection = await _tallyClient.TestConnectionAsync(url, ct);
        if (!connection.IsConnected)
            throw new InvalidOperationException(connection.ErrorMessage ?? $"Tally is not reachable at {url}.");

        var incremental = !string.Equals(request.SyncType, "Full", StringComparison.OrdinalIgnoreCase);

        if (doMasters)
        {
            long? fromAlterId = incremental && config is { LastMasterAlterId: > 0 } ? config.LastMasterAlterId : null;
            await using var xml = await _tallyClient.ExportMastersXmlStreamAsync(url, companyName, fromAlterId, ct);
            var path = await SaveTempAsync(xml, ct);
            try { await ImportMastersAsync(request.CompanyId, path, totals, ct); }
            finally { DeleteTemp(path); }
        }

        if (!doVouchers) return;

        var ranges = new List<(DateTime? From, DateTime? To)>();
        if (request.FromDate is { } from)
        {
            var to = (request.ToDate
                      ?? await _tallyClient.GetCompanyLastVoucherDateAsync(url, companyName, ct)
                      ?? DateTime.Today).Date;
            var days = Math.Max(1, config?.ExportBatchDays ?? 15);
            for (var d = from.Date; d <= to; d = d.AddDays(days))
                ranges.Add((d, d.AddDays(days - 1) < to ? d.AddDays(days - 1) : to));
        }
        else
        {
            ranges.Add((null, request.ToDate));
        }

        long? voucherAlterId = incremental && config is { LastVoucherAlterId: > 0 } ? config.LastVoucherAlterId : null;
        for (var i = 0; i < ranges.Count; i++)
        {
            var (rangeFrom, rangeTo) = ranges[i];
            await using var xml = await _tallyClient.ExportVouchersXmlStreamAsync(url, companyName, rangeFrom, rangeTo, voucherAlterId, ct);
            var path = await SaveTempAsync(xml, ct);
            TallyVouchersImportResultDto result;
            try { result = await ImportVouchersAsync(request.CompanyId, path, totals, ct); }
            finally { DeleteTemp(path); }

            totals.Batches.Add(new DateBatchSummaryDto(
                i + 1, ranges.Count,
                rangeFrom?.ToString("yyyy-MM-dd") ?? string.Empty,
                rangeTo?.ToString("yyyy-MM-dd") ?? string.Empty,
                result.VouchersCreated, result.VouchersSkipped,
                BatchStatus(result), result.Warnings.Count));

            // Progress after each batch, so the log shows how far a long pull has come.
            Reattach(log, config);
            log.UpdateProgress(totals.MastersCreated, totals.MastersSkipped, totals.VouchersCreated, totals.VouchersSkipped);
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Imports the XML files of the hot folder: masters files (named "*master*") first, then the
    /// rest as vouchers. A "Full" sync reads every file; other sync types only the files written
    /// after the last sync.
    /// </summary>
    private async Task PullFromHotFolderAsync(TriggerTallySyncNowCommand request, TallySyncConfiguration config,
        bool doMasters, bool doVouchers, Totals totals, CancellationToken ct)
    {
        var folder = config.HotFolderPath!;
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"The Tally hot folder '{folder}' does not exist.");

        var since = string.Equals(request.SyncType, "Full", StringComparison.OrdinalIgnoreCase) ? null : config.LastSyncTime;
        var files = new DirectoryInfo(folder).GetFiles("*.xml")
            .Where(f => since is null || f.LastWriteTimeUtc > since.Value)
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        static bool IsMasters(FileInfo f) => f.Name.Contains("master", StringComparison.OrdinalIgnoreCase);

        if (doMasters)
            foreach (var f in files.Where(IsMasters))
                await ImportMastersAsync(request.CompanyId, f.FullName, totals, ct);

        if (doVouchers)
            foreach (var f in files.Where(f => !IsMasters(f)))
                await ImportVouchersAsync(request.CompanyId, f.FullName, totals, ct);
    }

    private async Task ImportMastersAsync(Guid companyId, string path, Totals totals, CancellationToken ct)
    {
        var r = await _sender.Send(new ImportTallyMastersCommand(companyId, path), ct);
        // Counted as the masters upload counts them: created and skipped groups, units, ledgers
        // and stock items.
        totals.MastersCreated += r.GroupsCreated + r.UnitsCreated + r.LedgersCreated + r.StockItemsCreated;
        totals.MastersSkipped += r.GroupsSkipped + r.UnitsSkipped + r.LedgersSkipped + r.StockItemsSkipped;
        totals.Warnings.AddRange(r.Warnings);
    }

    private async Task<TallyVouchersImportResultDto> ImportVouchersAsync(Guid companyId, string path, Totals totals, CancellationToken ct)
    {
        var r = await _sender.Send(new ImportTallyVouchersCommand(companyId, path), ct);
        totals.VouchersCreated += r.VouchersCreated;
        totals.VouchersSkipped += r.VouchersSkipped;
        totals.Warnings.AddRange(r.Warnings);
        totals.Partial |= BatchStatus(r) != "Success";
        return r;
    }

    /// <summary>
    /// The voucher import clears the change tracker, which detaches the log and the configuration;
    /// they are attached again (a no-op while still tracked) so what is recorded on them is saved.
    /// </summary>
    private void Reattach(TallySyncLog log, TallySyncConfiguration? config)
    {
        _db.TallySyncLogs.Attach(log);
        if (config is not null) _db.TallySyncConfigurations.Attach(config);
    }

    /// <summary>As for an uploaded voucher file: Success needs no rejections and a complete batch.</summary>
    private static string BatchStatus(TallyVouchersImportResultDto r) =>
        r.VouchersRejected == 0 && r.BatchComplete ? "Success" : "Partial";

    /// <summary>
    /// Records a run on the configuration. Scheduled runs also count consecutive failures, which
    /// slow the schedule down once they reach the limit.
    /// </summary>
    private void RecordOutcome(TriggerTallySyncNowCommand request, TallySyncConfiguration? config,
        string status, string? error, string details)
    {
        if (config is null) return;
        config.RecordSyncOutcome(status, null, null, error, details);
        if (string.Equals(request.TriggerType, "Scheduled", StringComparison.OrdinalIgnoreCase)
            && config.RegisterScheduledOutcome(status))
        {
            _logger.LogWarning(
                "Tally auto-sync for company {CompanyId} failed {Count} times in a row; retrying every {Minutes} minutes until a sync succeeds.",
                request.CompanyId, TallySyncConfiguration.MaxConsecutiveScheduledFailures, config.ScheduledRetryIntervalMinutes);
        }
    }

    private static string Details(Totals t, Exception? ex) => JsonSerializer.Serialize(new
    {
        t.MastersCreated, t.MastersSkipped, t.VouchersCreated, t.VouchersSkipped,
        t.Batches, t.Warnings,
        Error = ex?.Message, InnerError = ex?.InnerException?.Message,
    });

    private static TallySyncExecutionResultDto Result(TriggerTallySyncNowCommand request, Totals t, bool success, string? error) =>
        new(success, request.TriggerType, request.SyncType,
            t.MastersCreated, t.MastersSkipped, t.VouchersCreated, t.VouchersSkipped,
            error, t.Warnings, t.Batches);

    /// <summary>The import commands read a file, so each pulled stream is written to a temp file first.</summary>
    private static async Task<string> SaveTempAsync(Stream xml, CancellationToken ct)
    {
        var path = Path.Combine(Path.GetTempPath(), $"tally-sync-{Guid.NewGuid():N}.xml");
        await using var file = File.Create(path);
        await xml.CopyToAsync(file, ct);
        return path;
    }

    private void DeleteTemp(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not delete temp file {Path}", path); }
    }
}
