/*
 * Reconciles this branch's vouchers with HQ's manifest, then re-plans to check whether anything
 * still differs. RestorePlanner decides what to download, delete, supersede or resend. Masters are
 * imported before any voucher, HQ's copies are applied without the outbox, and vouchers HQ lacks
 * are queued as new outbox events. Per-item failures go into a problems list rather than stopping
 * the run. The final result goes to a report file, to HQ, to the log and to LastResult.
 */
using BranoRel.Application.Features.BranchSync.RestoreCheck;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Persistence.Seed;
using Microsoft.EntityFrameworkCore;

namespace ElraTro.Desktop.SyncCenter.Services;

public sealed partial class RestoreVerificationService
{
    /// <summary>
    /// The full check against HQ: HQ's manifest of this branch's vouchers against the ledger here.
    /// Missing or newer vouchers are downloaded, vouchers HQ deleted are deleted here, vouchers HQ
    /// never got are sent again; then both ends are compared month by month. A match releases the
    /// hold. The result is reported to HQ and written to a report file.
    /// </summary>
    public async Task<RestoreVerificationResult> VerifyAsync(HqClient hq, SyncCenterSettings settings, string trigger,
        IProgress<string> progress, CancellationToken ct = default)
    {
        var started = DateTimeOffset.UtcNow;
        progress.Report("Reading HQ's list of this branch's vouchers...");
        var manifest = new List<RestoreManifestItemDto>();
        long after = 0;
        // Pages through the manifest 1000 entries at a time, continuing after the last sequence
        // received. The loop stops when HQ returns no page or reports no more entries.
        while (await hq.GetRestoreManifestAsync(settings.BranchId, after, 1000, ct) is { } page)
        {
            manifest.AddRange(page.Items);
            after = page.LastSequence;
            if (!page.HasMore) break;
        }

        // The manifest lists every event; the newest one of each voucher is HQ's copy.
        var hqItems = manifest.GroupBy(i => i.VoucherId).Select(g => g.MaxBy(i => i.Sequence)!).ToList();

        progress.Report("Comparing with this PC...");
        // Reads the local state of the vouchers HQ lists. local is keyed by voucher id and is
        // later used to tell updates apart from new downloads.
        var (local, eventsHere, unsentHere) = await ReadLocalAsync(settings.LocalCompanyId, settings.BranchId, hqItems.Select(i => i.VoucherId), ct);
        var plan = RestorePlanner.Plan(hqItems, local, eventsHere, unsentHere);
        var problems = new List<string>();
        int downloaded = 0, updated = 0, deletedHere = 0, resent = 0, masterPackages = 0;

        // Masters first, so downloaded vouchers find their ledgers and items.
        if (plan.Download.Count > 0)
        {
            progress.Report("Downloading masters from HQ...");
            // A null reply is treated as no packages. Masters are fetched only when some voucher
            // will be downloaded.
            foreach (var json in await hq.GetRestoreMastersAsync(settings.BranchId, ct) ?? [])
            {
                try
                {
                    var package = SyncJson.Deserialize<MasterPackagePayload>(json);
                    if (package is null) continue;
                    // Each package gets its own context without the outbox, so a failed import
                    // does not affect later packages and imported masters are not queued back to
                    // HQ.
                    await using var db = _erp.OpenWithoutOutbox();
                    await new MasterPackageImporter(db, settings.LocalCompanyId).ImportAsync(package, ct);
                    masterPackages++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    problems.Add("A master package from HQ could not be imported: " + Root(ex).Message);
                }
            }
        }

        // HQ's version wins over the unsent change here: that change is not sent any more.
        if (plan.Supersede.Count > 0)
        {
            await using var db = _erp.Open();
            var superseded = plan.Supersede.ToHashSet();
            // Only Pending or Failed events for the superseded vouchers are marked acknowledged,
            // which stops them from being sent. Events already acknowledged are left as they are.
            foreach (var e in await db.SyncOutboxEvents
                         .Where(e => e.CompanyId == settings.LocalCompanyId && superseded.Contains(e.EntityId)
                             && (e.Status == SyncEventStatus.Pending || e.Status == SyncEventStatus.Failed))
                         .ToListAsync(ct))
            {
                e.MarkAcknowledged(DateTimeOffset.UtcNow);
            }
            await db.SaveChangesAsync(ct);
        }

        // Deletions are fetched like downloads because HQ's payload carries the IsDeleted flag.
        // Distinct keeps a voucher in both lists from being fetched twice.
        var fetch = plan.Download.Concat(plan.DeleteHere).Distinct().ToList();
        foreach (var chunk in fetch.Chunk(PayloadBatch))
        {
            progress.Report($"Downloading vouchers from HQ... {downloaded + updated + deletedHere} of {fetch.Count}");
            foreach (var item in await hq.GetRestorePayloadsAsync(settings.BranchId, chunk, ct) ?? [])
            {
                try
                {
                    var payload = SyncJson.Deserialize<SyncVoucherPayload>(item.PayloadJson)
                        ?? throw new SyncApplyException("HQ's copy is empty.");
                    // Without the outbox, so what comes from HQ is not sent back to it.
                    await using var db = _erp.OpenWithoutOutbox();
                    await new SyncVoucherApplier(db, settings.LocalCompanyId, true).ApplyPayloadAsync(
                        settings.BranchId, settings.BranchCode ?? string.Empty, payload, item.IsDeleted, item.VoucherId, ct);
                    // The counts use the first local read, so a voucher that existed here before
                    // counts as updated and one new to this PC counts as downloaded.
                    if (item.IsDeleted) deletedHere++;
                    else if (local.ContainsKey(item.VoucherId)) updated++;
                    else downloaded++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Only the first 8 characters of the voucher id are shown in the message.
                    problems.Add($"Voucher {item.VoucherId.ToString()[..8]} could not be taken from HQ: {Root(ex).Message}");
                }
            }
        }

        // What HQ never received is queued to go again.
        if (plan.Resend.Count > 0)
        {
            await using var db = _erp.Open();
            // The sequence starts at the current UTC ticks and goes up by one for each voucher, so
            // the new events are ordered and distinct within this batch.
            var sequence = DateTimeOffset.UtcNow.UtcTicks;
            foreach (var id in plan.Resend)
            {
                db.SyncOutboxEvents.Add(SyncOutboxEvent.Create(
                    settings.LocalCompanyId, settings.BranchId, sequence++, "Voucher", id, "Upsert", "{}", SyncJson.Sha256("{}")));
                resent++;
            }
            await db.SaveChangesAsync(ct);
        }

        progress.Report("Checking the result...");
        // A second read and plan after the changes. Only downloads and deletions still pending
        // count as remaining, and resends and superseded events do not.
        var (after2, events2, unsent2) = await ReadLocalAsync(settings.LocalCompanyId, settings.BranchId, hqItems.Select(i => i.VoucherId), ct);
        var check = RestorePlanner.Plan(hqItems, after2, events2, unsent2);
        var months = RestorePlanner.CompareMonths(hqItems, after2.Values);
        var remaining = check.Download.Count + check.DeleteHere.Count;
        var matched = remaining == 0;
        // Conflicts are counted from the first plan, because the second plan no longer sees
        // changes already resolved.
        var conflicts = plan.Findings.Count(f => f.Kind == "Changed at both ends");
        // For example, 0 remaining with 3 downloaded gives "Corrected", 0 remaining with no
        // changes gives "Matched", and any remaining gives "Differs".
        var outcome = !matched ? "Differs" : downloaded + updated + deletedHere + resent > 0 ? "Corrected" : "Matched";

        if (matched)
        {
            // The hold is released only for an active identity that is on hold. A missing restore
            // stamp is recorded as "unknown".
            var watermark = (await hq.GetRestoreWatermarkAsync(settings.BranchId, ct))?.LatestEventId;
            await using var db = _erp.Open();
            var identity = await db.BranchSyncIdentities.FirstOrDefaultAsync(i => i.CompanyId == settings.LocalCompanyId && i.IsActive, ct);
            if (identity is { IntegrityHold: true })
            {
                var stamp = (await BranchRestoreDetector.ReadStampAsync(db, ct)).Item1;
                identity.ReleaseHold(stamp ?? "unknown", watermark, DateTimeOffset.UtcNow);
                await db.SaveChangesAsync(ct);
            }
        }

        var hqVouchers = hqItems.Count(i => !i.IsDeleted);
        var branchVouchers = after2.Values.Count(v => !v.IsDeleted);
        var summary = $"{trigger}: {outcome}. HQ {hqVouchers}, here {branchVouchers}; downloaded {downloaded}, updated {updated}, "
            + $"deleted here {deletedHere}, sent again {resent}, changed at both ends {conflicts}, still different {remaining}.";
        // The report holds the summary and a blank line, then one line per month (with "DIFFERS"
        // on mismatches), then the first plan's findings, then any problems.
        var report = string.Join(Environment.NewLine, new[] { summary, string.Empty }
            .Concat(months.Select(m => $"{m.Month}: HQ {m.HqCount} / {m.HqAmount:N2}, here {m.HereCount} / {m.HereAmount:N2}{(m.Matches ? "" : "  DIFFERS")}"))
            .Concat(plan.Findings.Select(f => $"{f.Kind}: {f.Label} {f.VoucherDate:dd-MM-yyyy} {f.Amount:N2} - {f.Action}"))
            .Concat(problems));
        var reportPath = await WriteReportAsync(settings.BranchCode, report);

        await ReportAsync(hq, settings, new RestoreCheckReportRequest(
            Environment.MachineName, trigger, started, DateTimeOffset.UtcNow, outcome,
            hqVouchers, branchVouchers, downloaded, updated, deletedHere, resent, conflicts, remaining, masterPackages, summary), ct);
        await _store.LogAsync(matched ? "Info" : "Warning", "Restore check: " + summary, ct);

        // The result is also kept on the instance as LastResult, so it can still be read after the
        // call returns.
        LastResult = new RestoreVerificationResult(matched, outcome, hqVouchers, branchVouchers, downloaded, updated, deletedHere,
            resent, conflicts, remaining, masterPackages, months, plan.Findings, problems, reportPath);
        return LastResult;
    }
}
