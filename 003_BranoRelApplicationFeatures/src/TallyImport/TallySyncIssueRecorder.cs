using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport;

/// <summary>
/// Records drift discovered during a Tally sync into the persistent
/// <see cref="TallySyncIssue"/> queue (idempotent: re-detecting the same
/// (voucher, kind) refreshes rather than duplicates).
/// </summary>
public static class TallySyncIssueRecorder
{
    /// <summary>SQL Server's 2100-parameter ceiling → chunk every IN (...) query.</summary>
    private const int IdChunk = 500;

    /// <summary>
    /// Upserts detected drift into the queue. Existing open issues are
    /// refreshed (new amounts / description); already-resolved issues are
    /// left alone, and a dismissed one is not raised again, so a "Won't fix"
    /// decision isn't undone by the next sync.
    /// </summary>
    public static async Task<int> RecordAsync(
        IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<TallyIssueNote> notes, CancellationToken ct)
    {
        if (notes.Count == 0) return 0;

        // Load the existing open and dismissed issues in chunks (parameterised IN (…)).
        var voucherIds = notes.Where(n => n.VoucherId != null).Select(n => n.VoucherId!.Value).Distinct().ToList();
        var existing = new Dictionary<(Guid Voucher, string Kind), TallySyncIssue>();
        foreach (var chunk in voucherIds.Chunk(IdChunk))
        {
            // Dismissed issues are loaded too, so re-detection leaves a "Won't fix" decision standing
            // instead of opening a new issue; a resolved issue is not matched, so drift that comes
            // back after it healed opens a new one.
            var issues = await db.TallySyncIssues.Where(i =>
                    i.CompanyId == companyId && (i.Status == "Open" || i.Status == "Dismissed")
                    && i.VoucherId != null
                    && chunk.Contains(i.VoucherId!.Value))
                .ToListAsync(ct);
            foreach (var i in issues)
                existing.TryAdd((i.VoucherId!.Value, i.Kind), i);
        }

        var recorded = 0;
        foreach (var n in notes)
        {
            TallySyncIssue? issue = null;
            if (n.VoucherId is { } vid)
                existing.TryGetValue((vid, n.Kind), out issue);
            // A dismissed issue stays dismissed: the note is not recorded again.
            if (issue is { Status: "Dismissed" }) continue;

            if (issue == null)
            {
                issue = new TallySyncIssue(companyId, n.Kind, n.VoucherId, n.Description);
                db.TallySyncIssues.Add(issue);
                // Register the new issue so a repeated (voucher, kind) later in the same batch
                // updates it rather than adding a duplicate; notes without a voucher are never
                // deduplicated.
                if (n.VoucherId is { } newVid) existing[(newVid, n.Kind)] = issue;
            }
            else if (n.AutoResolution == null)
            {
                // Manually-tracked (not auto-resolved-now): refresh the
                // description.
                issue.Refresh(n.Description);
            }

            // Structured ERP + Tally snapshots — the ERP one is what the
            // daybook review matches against; both are what the UI shows and
            // what the resolution flow re-verifies.
            issue.SetErpSnapshot(n.ErpType, n.ErpNumber, n.ErpDate, n.ErpAmount);
            issue.SetTallySnapshot(n.TallyType, n.TallyNumber, n.TallyGuid, n.TallyAmount);

            // A note can arrive already resolved: it still gets an issue row with snapshots,
            // closed in the same save.
            if (n.AutoResolution != null)
            {
                issue.Resolve(n.AutoResolution, true, null);
                // Drop the key once auto-resolved, so a later note for the same voucher and kind
                // in this batch opens a fresh issue instead of refreshing a closed one.
                if (n.VoucherId is { } vidKey) existing.Remove((vidKey, n.Kind));
            }
            // Counts every note processed, including auto-resolved ones, not only newly added
            // issues.
            recorded++;
        }

        await db.SaveChangesAsync(ct);
        return recorded;
    }

    /// <summary>
    /// Resolves open issues of the given kinds for vouchers that are no longer
    /// affected in the latest sync (e.g. they were created and have now pushed
    /// successfully).
    /// </summary>
    public static async Task<int> ResolveAsync(
        IApplicationDbContext db, Guid companyId,
        HashSet<Guid> voucherIds, IReadOnlyCollection<string> kinds,
        string resolution, CancellationToken ct)
    {
        if (voucherIds.Count == 0 || kinds.Count == 0) return 0;

        var kindArray = kinds.ToArray();
        // Kinds are filtered in the query but voucher ids in memory, keeping the IN list to the
        // kinds rather than a possibly large id set.
        var open = await db.TallySyncIssues.Where(i =>
                i.CompanyId == companyId && i.Status == "Open"
                && i.VoucherId != null
                && kindArray.Contains(i.Kind))
            .ToListAsync(ct);

        var resolved = 0;
        foreach (var i in open)
        {
            if (!voucherIds.Contains(i.VoucherId!.Value)) continue;

            i.Resolve(resolution, true, null);
            resolved++;
        }

        // Skip the save when nothing changed.
        if (resolved > 0)
            await db.SaveChangesAsync(ct);
        return resolved;
    }

    /// <summary>
    /// The one place that turns a reconciliation into the issue queue — shared
    /// by the fetch step and the "Refresh audit" button so the two can't record
    /// slightly different things. Authoritative callers (a full sync's apply
    /// step, which *is* the finished truth) also auto-resolve audit hits that
    /// have cleared; the lighter refresh passes
    /// <paramref name="authoritative"/> = <c>false</c> and only adds.
    /// </summary>
    public static async Task<(int Recorded, int Resolved)> ApplyAuditAsync(
        IApplicationDbContext db, Guid companyId,
        DateOnly from, DateOnly to, bool authoritative,
        IReadOnlyCollection<TallyIssueNote> extras, CancellationToken ct)
    {
        // Record first so issues this audit just created or refreshed are already tracked and
        // saved before the sweep below decides what has cleared.
        var recorded = await RecordAsync(db, companyId, extras, ct);
        var resolved = 0;

        if (authoritative)
        {
            // What this audit found, per ERP voucher.
            var stillExtra = extras
                .Where(e => e.VoucherId != null)
                .Select(e => e.VoucherId!.Value)
                .ToHashSet();

            // Open audit hits in the date range that the audit would no longer
            // raise.
            var auditKinds = TallySyncIssueKinds.AuditKinds;
            foreach (var issue in await db.TallySyncIssues.Where(i =>
                         i.CompanyId == companyId && i.Status == "Open"
                         && auditKinds.Contains(i.Kind)
                         && i.ErpVoucherDate != null && i.ErpVoucherDate >= from && i.ErpVoucherDate <= to)
                         .ToListAsync(ct))
            {
                // Keep issues whose voucher was hit again by this audit, whatever the kind; issues
                // with no voucher always resolve once their date falls in range.
                if (issue.VoucherId is { } vid && stillExtra.Contains(vid)) continue;

                issue.Resolve("No longer differs from Tally", true, null);
                resolved++;
            }
            if (resolved > 0) await db.SaveChangesAsync(ct);
        }

        return (recorded, resolved);
    }
}
