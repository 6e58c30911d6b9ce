using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Imports the parsed Tally vouchers of a company into ConnectERP. Imports of the same
/// company never run at the same time.
/// </summary>
public partial class ImportTallyVouchersCommandHandler
    : IRequestHandler<ImportTallyVouchersCommand, TallyVouchersImportResultDto>
{
    public const int ImportEngineLevel = 7;

    private const int VoucherImportBatchSize = 200;

    private const int VoucherSaveChunkSize = 50;

    private const int MaxVoucherNumberLength = 50;

    private const int MaxNarrationLength = 950;

    /// <summary>VoucherLine.Narration cap.</summary>
    private const int MaxLineNarrationLength = 500;

    /// <summary>Bill reference cap.</summary>
    private const int MaxBillReferenceLength = 100;

    private const int MaxWarnings = 500;

    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly ILogger<ImportTallyVouchersCommandHandler> _logger;

    public ImportTallyVouchersCommandHandler(IApplicationDbContext db, ISender sender, ILogger<ImportTallyVouchersCommandHandler> logger)
    {
        _db = db;
        _sender = sender;
        _logger = logger;
    }

    private static void AddVoucherLines(
        Voucher voucher,
        IEnumerable<VoucherLineInput> lines,
        ParsedTallyVoucher source,
        IReadOnlyDictionary<string, Guid> ledgersByName)
    {
        foreach (var input in lines)
        {
            var line = voucher.AddLine(
                input.LedgerId,
                input.Side,
                input.Amount,
                input.Narration == null ? null : FitText(input.Narration, MaxLineNarrationLength, out _),
                input.CostCentreId);

            if (input.BillAllocations is { Count: > 0 })
            {
                foreach (var bill in input.BillAllocations)
                {
                    line.AllocateToBill(
                        bill.RefType,
                        string.IsNullOrWhiteSpace(bill.BillReference)
                            ? "On Account"
                            : FitText(bill.BillReference.Trim(), MaxBillReferenceLength, out _),
                        bill.Amount,
                        bill.DueDate);
                }
            }
        }

        // When no ledger entry carries bill allocations, the second pass has nothing to attach.
        if (!source.LedgerEntries.Any(e => e.BillAllocations is { Count: > 0 }))
        {
            return;
        }

        // Bill allocations Tally carried on the ledger entries go to the first matching
        // line (same ledger and side) that has none yet.
        foreach (var entry in source.LedgerEntries)
        {
            var allocations = entry.BillAllocations;
            if (allocations is not { Count: > 0 } || !ledgersByName.TryGetValue(entry.LedgerName, out var ledgerId))
            {
                continue;
            }

            var side = entry.IsDebit ? BalanceType.Debit : BalanceType.Credit;
            // Only a line with no allocations yet is chosen, so two entries for the same ledger
            // and side fill two different lines in order. An entry with no free line keeps its
            // allocations off the voucher.
            var target = voucher.Lines.FirstOrDefault(l =>
                l.LedgerId == ledgerId && l.Side == side && l.BillAllocations.Count == 0);
            if (target == null)
            {
                continue;
            }

            foreach (var allocation in allocations)
            {
                var (refType, reference) = ClassifyBillAllocation(allocation);
                target.AllocateToBill(refType, reference, allocation.Amount, allocation.DueDate);
            }
        }
    }

    private static bool LedgerLinesDiffer(IEnumerable<VoucherLine> existing, IReadOnlyCollection<VoucherLineInput> incoming)
    {
        var existingTotals = existing
            .GroupBy(l => (l.LedgerId, l.Side))
            .ToDictionary(g => g.Key, g => Math.Round(g.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero));
        var incomingTotals = incoming
            .GroupBy(l => (l.LedgerId, l.Side))
            .ToDictionary(g => g.Key, g => Math.Round(g.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero));

        // A ledger and side pair present on one side only shows up as a different key count, or as
        // a missing key in the loop below.
        if (existingTotals.Count != incomingTotals.Count)
        {
            return true;
        }

        foreach (var pair in incomingTotals)
        {
            // Totals per ledger and side are rounded to two places first, so a gap above 0.005
            // means the stored and incoming amounts differ by at least one paisa. Example: 100.004
            // and 100.00 both round to 100.00 and count as equal.
            if (!existingTotals.TryGetValue(pair.Key, out var stored) || Math.Abs(stored - pair.Value) > 0.005m)
            {
                return true;
            }
        }

        return false;
    }

    internal static bool ItemLinesDiffer(IEnumerable<VoucherItemLine> existing, IReadOnlyCollection<VoucherItemLineInput> incoming)
    {
        var existingTotals = TotalItemLines(existing, l => (l.StockItemId, l.IsInward, l.Quantity, l.Amount));
        var incomingTotals = TotalItemLines(
            incoming ?? Array.Empty<VoucherItemLineInput>(),
            l => (l.StockItemId, l.IsInward, l.Quantity, l.Amount));

        if (existingTotals.Count != incomingTotals.Count)
        {
            return true;
        }

        foreach (var pair in incomingTotals)
        {
            // Quantity is compared to three decimals and amount to two, matching the two
            // tolerances.
            if (!existingTotals.TryGetValue(pair.Key, out var stored)
                || Math.Abs(stored.Item1 - pair.Value.Item1) > 0.0005m
                || Math.Abs(stored.Item2 - pair.Value.Item2) > 0.005m)
            {
                return true;
            }
        }

        return false;
    }

    internal static bool TextDiffers(string stored, string fromTally)
    {
        // Both texts pass through NormalizeText first, so differences it evens out do not count as
        // edits.
        return !string.Equals(NormalizeText(stored), NormalizeText(fromTally), StringComparison.Ordinal);
    }

    private void DiscardUnsavedChanges()
    {
        var pending = _db.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Modified or EntityState.Added)
            .ToList();
        foreach (var entry in pending)
        {
            // Added entities are detached rather than set to Unchanged, since an Unchanged entity
            // that was never stored would be treated as existing on a later save. Deleted entries
            // are left as they are.
            entry.State = entry.State == EntityState.Added ? EntityState.Detached : EntityState.Unchanged;
        }
    }

    public async Task<TallyVouchersImportResultDto> Handle(ImportTallyVouchersCommand request, CancellationToken ct)
    {
        // EF Core DbContext is NOT thread-safe: every import of a company is serialised.
        System.Threading.SemaphoreSlim gate = CompanyImportGates.GetOrAdd(request.CompanyId, _ => new System.Threading.SemaphoreSlim(1, 1));

        // Only a hint for the log: another caller can take or free the gate between this check and
        // WaitAsync, so the warning can be missing or stale.
        if (gate.CurrentCount == 0)
        {
            _logger.LogWarning(
                "Another Tally import for company {CompanyId} is still running - this one waits for it "
                + "(two sync agents at once?)",
                request.CompanyId);
        }

        // Waiting honours cancellation; if it is cancelled here the gate was never taken, so
        // Release must not run, which is why the try starts after this line.
        await gate.WaitAsync(ct);
        try
        {
            return await HandleCoreAsync(request, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<int> ReplaceSupersededVouchersAsync(
        Guid companyId,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<Voucher> knownVouchers,
        HashSet<Guid> claimed,
        Func<Guid, string> typeNameOf,
        List<TallyIssueNote> notes,
        List<Guid> cancelledVoucherIds,
        List<string> warnings,
        CancellationToken ct)
    {
        var importerId = SystemUsers.TallyImportUserId;
        // Only vouchers this importer created, still live, dated inside the synced range and not
        // seen in Tally on this sync, can be a superseded copy.
        var candidateIds = knownVouchers
            .Where(ev => ev.CreatedByUserId == importerId
                && ev.Status != VoucherStatus.Cancelled
                && !ev.IsDeleted
                && !claimed.Contains(ev.Id)
                && ev.VoucherDate >= from
                && ev.VoucherDate <= to)
            .Select(ev => ev.Id)
            .ToList();
        if (candidateIds.Count == 0)
        {
            return 0;
        }

        int cancelled = 0;
        try
        {
            // The tracker is cleared so the fingerprint queries read stored state, not entities
            // changed earlier in this import.
            _db.ChangeTracker.Clear();

            var candidates = new List<TallyVoucherFacts>();
            // Ids go to the query in chunks of 300 so the generated IN list stays bounded.
            foreach (var ids in candidateIds.Chunk(300))
            {
                var facts = await TallyVoucherFingerprint.LoadAsync(
                    _db, companyId, v => ids.Contains(v.Id) && v.Status != VoucherStatus.Cancelled, ct);
                candidates.AddRange(facts);
            }

            // Vouchers this sync found in Tally on the same days - the possible replacements.
            var replacements = new Dictionary<DateOnly, List<TallyVoucherFacts>>();
            foreach (var days in candidates.Select(c => c.Date).Distinct().Chunk(VoucherImportBatchSize))
            {
                var sameDays = await TallyVoucherFingerprint.LoadAsync(
                    _db, companyId, v => days.Contains(v.VoucherDate) && v.Status != VoucherStatus.Cancelled, ct);
                foreach (var facts in sameDays)
                {
                    // A replacement must be a voucher this sync found in Tally; other vouchers on
                    // the same day are ignored.
                    if (!claimed.Contains(facts.Id))
                    {
                        continue;
                    }
                    if (!replacements.TryGetValue(facts.Date, out var dayList))
                    {
                        replacements[facts.Date] = dayList = new List<TallyVoucherFacts>();
                    }
                    dayList.Add(facts);
                }
            }

            var used = new HashSet<Guid>();
            // Oldest first, so when several old vouchers match the same day, the earliest gets the
            // first twin.
            foreach (var old in candidates.OrderBy(c => c.Date).ThenBy(c => c.CreatedAtUtc))
            {
                if (!replacements.TryGetValue(old.Date, out var dayList))
                {
                    continue;
                }

                // The twin must have another type, be created later than the old voucher and match
                // its fingerprint. The used set keeps one new voucher from cancelling two old
                // ones.
                var twin = dayList.FirstOrDefault(r =>
                    !used.Contains(r.Id)
                    && r.TypeId != old.TypeId
                    && r.CreatedAtUtc > old.CreatedAtUtc
                    && TallyVoucherFingerprint.IsSameEntry(old, r));
                if (twin == null)
                {
                    continue;
                }

                used.Add(twin.Id);
                string oldType = typeNameOf(old.TypeId);
                string newType = typeNameOf(twin.TypeId);
                string description =
                    $"Tally changed {oldType} No. {old.Number} to {newType} No. {twin.Number} (same date, amount and ledgers) and gave it a new id, "
                    + "so the old voucher was left behind in ConnectERP next to the new one.";

                try
                {
                    // Each cancellation saves alone on a fresh tracker, so one failure does not
                    // undo the others.
                    _db.ChangeTracker.Clear();
                    var voucher = await _db.Vouchers.FirstOrDefaultAsync(v => v.Id == old.Id && v.CompanyId == companyId, ct);
                    // Reloaded here because the voucher may have been cancelled or removed since
                    // the fingerprints were read.
                    if (voucher == null || voucher.Status == VoucherStatus.Cancelled)
                    {
                        continue;
                    }

                    voucher.Cancel(FitText("Replaced in Tally by " + newType + " No. " + twin.Number, 120, out _));
                    await _db.SaveChangesAsync(ct);
                    cancelled++;
                    cancelledVoucherIds.Add(old.Id);
                    notes.Add(new TallyIssueNote(
                        "ReplacedInTally",
                        old.Id,
                        description,
                        oldType,
                        old.Number,
                        old.Date,
                        old.Debit,
                        newType,
                        twin.Number,
                        null,
                        twin.Debit,
                        "Old voucher cancelled automatically - Tally now has " + newType + " No. " + twin.Number));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed cancel leaves a note asking the user to cancel by hand; the loop
                    // goes on with the next candidate.
                    _db.ChangeTracker.Clear();
                    _logger.LogWarning(ex, "Could not cancel voucher {VoucherId}, replaced in Tally by {NewType} {NewNumber}",
                        old.Id, newType, twin.Number);
                    notes.Add(new TallyIssueNote(
                        "ReplacedInTally",
                        old.Id,
                        description + " ConnectERP could not cancel it automatically (" + ex.GetBaseException().Message + ") - please cancel it.",
                        oldType,
                        old.Number,
                        old.Date,
                        old.Debit,
                        newType,
                        twin.Number,
                        null,
                        twin.Debit,
                        null));
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure of the whole search is logged and swallowed. Cancellations already saved
            // stay, and the count returned covers only those.
            _db.ChangeTracker.Clear();
            _logger.LogWarning(ex, "Looking for vouchers replaced in Tally failed (best-effort, the import itself is unaffected)");
        }
        finally
        {
            _db.ChangeTracker.Clear();
        }

        if (cancelled > 0)
        {
            warnings.Add($"{cancelled} old voucher(s) were cancelled because Tally replaced them with a voucher of another type (same date, amount and ledgers). See Tally Reconcile Issues.");
        }

        return cancelled;
    }

    private async Task SaveIssueNotesAsync(
        Guid companyId,
        List<TallyIssueNote> notes,
        HashSet<Guid> settled,
        HashSet<Guid> claimed,
        CancellationToken ct)
    {
        try
        {
            // Recording and resolving findings start from an empty tracker, so leftover tracked
            // entities are not saved with them.
            _db.ChangeTracker.Clear();
            if (notes.Count > 0)
            {
                await TallySyncIssueRecorder.RecordAsync(_db, companyId, notes, ct);
            }

            // Vouchers settled on this run close their open type-change, edit and replacement
            // issues; vouchers found in Tally close their audit issues.
            await TallySyncIssueRecorder.ResolveAsync(
                _db, companyId, settled,
                new[] { "VoucherTypeChanged", "ModifiedInTally", "ReplacedInTally" },
                "ConnectERP and Tally agree again", ct);
            await TallySyncIssueRecorder.ResolveAsync(
                _db, companyId, claimed,
                TallySyncIssueKinds.AuditKinds,
                "Tally has this voucher (found again on a later sync)", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Saving the Tally reconcile findings failed (best-effort, the import itself is unaffected)");
        }
        finally
        {
            _db.ChangeTracker.Clear();
        }
    }

    private async Task<List<TallyAlteration>> ApplyTallyAlterationsAsync(
        Guid companyId,
        List<TallyAlteration> alterations,
        IReadOnlyDictionary<string, Guid> ledgersByName,
        List<string> warnings,
        List<(TallyAlteration, string)> failures,
        CancellationToken ct)
    {
        var applied = new List<TallyAlteration>();
        int failed = 0;

        foreach (var alteration in alterations)
        {
            try
            {
                // The execution strategy can run ApplyOneAlterationAsync more than once on
                // transient failures, so that method must start cleanly each time.
                var strategy = _db.Database.CreateExecutionStrategy();
                if (await strategy.ExecuteAsync(() => ApplyOneAlterationAsync(companyId, alteration, ledgersByName, ct)))
                {
                    applied.Add(alteration);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                failures.Add((alteration, ex.GetBaseException().Message));
                _logger.LogWarning(ex, "Voucher {Voucher} was edited in Tally but could not be updated in ConnectERP",
                    DescribeVoucher(alteration.Source));
                // Only the first 10 failures get their own warning line; the rest are summed up
                // once after the loop.
                if (failed <= 10)
                {
                    warnings.Add($"Voucher {DescribeVoucher(alteration.Source)}: was edited in Tally but could not be updated here ({ex.GetBaseException().Message}) - it is tried again on the next import.");
                }
            }
            finally
            {
                // The tracker is cleared after every alteration, applied or failed, so a failed
                // edit's entities do not reach the next save.
                _db.ChangeTracker.Clear();
            }
        }

        if (applied.Count > 0)
        {
            warnings.Add($"{applied.Count} voucher(s) that were EDITED in Tally after they were first imported were updated here to match Tally (amount / ledgers / party / date / items / narration).");
            // Only amount changes of at least 0.005 are listed, and at most 10 of them; edits that
            // left the total the same are counted but not listed.
            foreach (var changed in applied.Where(x => Math.Abs(x.NewDebit - x.OldDebit) >= 0.005m).Take(10))
            {
                warnings.Add($"Voucher {DescribeVoucher(changed.Source)}: updated from Tally - amount {changed.OldDebit:0.00} -> {changed.NewDebit:0.00}.");
            }
        }

        if (failed > 10)
        {
            warnings.Add($"...and {failed - 10} more edited voucher(s) could not be updated (tried again on the next import).");
        }

        return applied;
    }
}
