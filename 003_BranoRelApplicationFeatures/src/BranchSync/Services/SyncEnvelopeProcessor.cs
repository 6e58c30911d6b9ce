using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// Applies received envelopes strictly ordered per entity lineage and in
/// branch-emission order (SPEC §16). Per-envelope commit with isolated
/// failures (SPEC §6.2); idempotent because Applied/Superseded envelopes are
/// never reprocessed.
/// </summary>
public static class SyncEnvelopeProcessor
{
    public sealed record Result(int Applied, int Failed, int Superseded,
        Dictionary<Guid, string> Errors);

    public static async Task<Result> ApplyAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid branchId,
        string branchCode,
        IReadOnlyList<Guid> envelopeIds,
        CancellationToken ct)
    {
        // One applier serves the whole batch so its master caches carry across envelopes; they are
        // dropped only after a failure.
        var applier = new SyncVoucherApplier(db, companyId, false);

        var applied = 0;
        var failed = 0;
        var superseded = 0;
        var errors = new Dictionary<Guid, string>();

        foreach (var envelopeId in envelopeIds)
        {
            ct.ThrowIfCancellationRequested();
            var envelope = await db.SyncIngestionEnvelopes.FirstOrDefaultAsync(e => e.Id == envelopeId, ct);
            // Skipping Applied and Superseded envelopes makes a rerun of the same id list apply
            // nothing twice; unknown ids are skipped silently.
            if (envelope is null || envelope.Status is "Applied" or "Superseded")
                continue;

            // A newer update already applied for the same entity wins
            // (SPEC §6.2 same-entity version rule).
            var supersededByNewer = await db.SyncIngestionEnvelopes.AnyAsync(e =>
                e.CompanyId == companyId
                && e.SourceBranchId == branchId
                && e.EntityId == envelope.EntityId
                && e.ServerSequence > envelope.ServerSequence
                && e.Status == "Applied", ct);
            // The superseded mark is saved on its own, before any apply, so it persists even if a
            // later envelope fails.
            if (supersededByNewer)
            {
                envelope.MarkSuperseded();
                await db.SaveChangesAsync(ct);
                superseded++;
                continue;
            }

            try
            {
                await applier.ApplyAsync(branchId, branchCode, envelope, ct);
                // The applied mark, any placeholder masters and the predecessor supersessions all
                // go into the single save below, so they commit together or not at all.
                envelope.MarkApplied(DateTimeOffset.UtcNow);

                // At most one active version per entity: older Committed/Failed
                // versions of the same entity are superseded in the same save
                // as the applied one.
                var predecessors = await db.SyncIngestionEnvelopes.Where(e =>
                    e.CompanyId == companyId
                    && e.SourceBranchId == branchId
                    && e.EntityId == envelope.EntityId
                    && e.ServerSequence < envelope.ServerSequence
                    && (e.Status == "Committed" || e.Status == "Failed")).ToListAsync(ct);
                foreach (var older in predecessors)
                {
                    older.MarkSuperseded();
                    // The superseded count includes these predecessors, so it can exceed the
                    // number of envelope ids passed in.
                    superseded++;
                }

                await db.SaveChangesAsync(ct);
                applied++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Reset any partially tracked HQ rows before recording the
                // failure; never half-apply (SPEC §6.3).
                db.ChangeTracker.Clear();
                // Cached masters may reference placeholder rows that the clear just detached;
                // keeping them would hand their unsaved ids to the next envelope.
                applier.ResetCaches();
                var message = Describe(ex);

                // The envelope is fetched again because the change-tracker clear detached the
                // earlier instance; if the row is gone, only the failed count records the error.
                var reloaded = await db.SyncIngestionEnvelopes.FirstOrDefaultAsync(e => e.Id == envelopeId, ct);
                if (reloaded is not null)
                {
                    reloaded.MarkFailed(message);
                    await db.SaveChangesAsync(ct);
                    // Errors are keyed by the source event id, not the envelope id passed in.
                    errors[reloaded.SourceEventId] = message;
                }

                failed++;
            }
        }

        return new Result(applied, failed, superseded, errors);
    }

    /// <summary>Expected domain/master errors keep their message verbatim (the
    /// operator must act only where a master is missing); unexpected provider
    /// errors surface their innermost cause so the failure is actionable.</summary>
    private static string Describe(Exception ex)
    {
        if (ex is SyncApplyException)
            return ex.Message;
        // Follows the whole inner chain, so for A wrapping B wrapping C the message reads "A (C)",
        // skipping B.
        var deepest = ex;
        while (deepest.InnerException is not null)
            deepest = deepest.InnerException;
        return deepest != ex ? $"{ex.Message} ({deepest.Message})" : ex.Message;
    }
}
