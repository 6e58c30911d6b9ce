/*
 * Reads a Tally voucher XML file for one company and brings the stored vouchers in line with it.
 * Each parsed voucher is keyed by an idempotency key and either skipped, saved as a new voucher,
 * or queued as an alteration when a voucher with that key differs. New vouchers are saved in
 * chunks, then alterations are applied one by one. Older imported vouchers that Tally re-issued
 * under another type are cancelled, and issue notes are recorded. All steps share one db context
 * whose change tracker is cleared between steps, and imports of one company are serialised by a
 * per-company gate.
 */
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
    /// <summary>
    /// Passed through unchanged as ImportEngineLevel in the result DTO.
    /// </summary>
    public const int ImportEngineLevel = 7;

    /// <summary>
    /// Here it only sets how many distinct voucher dates go into one query when the replacement
    /// search loads same-day vouchers.
    /// </summary>
    private const int VoucherImportBatchSize = 200;

    /// <summary>
    /// Up to 50 new vouchers share one SaveChangesAsync; a failing chunk falls back to saving its
    /// vouchers singly, so one bad voucher costs at most 49 extra round trips.
    /// </summary>
    private const int VoucherSaveChunkSize = 50;

    /// <summary>
    /// Tally numbers longer than this are cut by FitText; blank numbers get a generated "T-" number
    /// instead.
    /// </summary>
    private const int MaxVoucherNumberLength = 50;

    /// <summary>
    /// A narration cut to this length adds a warning naming the voucher.
    /// </summary>
    private const int MaxNarrationLength = 950;

    /// <summary>VoucherLine.Narration cap.</summary>
    private const int MaxLineNarrationLength = 500;

    /// <summary>Bill reference cap.</summary>
    private const int MaxBillReferenceLength = 100;

    private const int MaxWarnings = 500;

    /// <summary>
    /// Shared by every step of one import, which is why steps clear its change tracker:
    /// SaveChangesAsync saves every tracked change, including ones left behind by an earlier failed
    /// step.
    /// </summary>
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly ILogger<ImportTallyVouchersCommandHandler> _logger;

    public ImportTallyVouchersCommandHandler(IApplicationDbContext db, ISender sender, ILogger<ImportTallyVouchersCommandHandler> logger)
    {
        _db = db;
        _sender = sender;
        _logger = logger;
    }

    /// <summary>
    /// Builds the voucher's lines in two passes: first each input line with its own bill
    /// allocations, then allocations taken from the parsed Tally ledger entries. A blank bill
    /// reference becomes "On Account"; others are trimmed and capped at 100 characters.
    /// </summary>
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

        // Without any allocation on the source entries the second pass has nothing to place, so it
        // is skipped.
        if (!source.LedgerEntries.Any(e => e.BillAllocations is { Count: > 0 }))
        {
            return;
        }

        // Bill allocations Tally carried on the ledger entries go to the first matching
        // line (same ledger and side) that has none yet.
        foreach (var entry in source.LedgerEntries)
        {
            var allocations = entry.BillAllocations;
            // Entries without allocations, or whose ledger name is not in the map, give nothing to
            // attach.
            if (allocations is not { Count: > 0 } || !ledgersByName.TryGetValue(entry.LedgerName, out var ledgerId))
            {
                continue;
            }

            var side = entry.IsDebit ? BalanceType.Debit : BalanceType.Credit;
            // A line that already holds allocations is passed over, so two same-ledger, same-side
            // entries each need their own bare line; when no bare line is left, the entry's
            // allocations are dropped.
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

    /// <summary>
    /// Compares lines as totals per (ledger, side) rounded to 2 places, so splits and order do not
    /// count. Example: stored Dr Cash 60 + 40 against incoming Dr Cash 100 gives 100 on both sides,
    /// so the lines do not differ.
    /// </summary>
    private static bool LedgerLinesDiffer(IEnumerable<VoucherLine> existing, IReadOnlyCollection<VoucherLineInput> incoming)
    {
        var existingTotals = existing
            .GroupBy(l => (l.LedgerId, l.Side))
            .ToDictionary(g => g.Key, g => Math.Round(g.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero));
        var incomingTotals = incoming
            .GroupBy(l => (l.LedgerId, l.Side))
            .ToDictionary(g => g.Key, g => Math.Round(g.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero));

        // A different number of (ledger, side) keys means a ledger or side was added or removed.
        if (existingTotals.Count != incomingTotals.Count)
        {
            return true;
        }

        foreach (var pair in incomingTotals)
        {
            // A key missing from the stored totals, or a gap above half a paisa (0.005), counts as
            // a change.
            if (!existingTotals.TryGetValue(pair.Key, out var stored) || Math.Abs(stored - pair.Value) > 0.005m)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same idea for stock lines, keyed by (item, inward/outward). Quantity must match within
    /// 0.0005 and amount within 0.005, and rate is not compared. A null incoming list counts as no
    /// items, so stored items against null reports a change.
    /// </summary>
    internal static bool ItemLinesDiffer(IEnumerable<VoucherItemLine> existing, IReadOnlyCollection<VoucherItemLineInput> incoming)
    {
        // Sums here are not rounded, unlike the ledger totals above.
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
            if (!existingTotals.TryGetValue(pair.Key, out var stored)
                || Math.Abs(stored.Item1 - pair.Value.Item1) > 0.0005m
                || Math.Abs(stored.Item2 - pair.Value.Item2) > 0.005m)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Quantity and amount totals per (stock item, direction).</summary>
    private static Dictionary<(Guid StockItemId, bool IsInward), (decimal, decimal)> TotalItemLines<T>(
        IEnumerable<T> lines, Func<T, (Guid StockItemId, bool IsInward, decimal Quantity, decimal Amount)> map) =>
        lines.Select(map)
            .GroupBy(x => (x.StockItemId, x.IsInward))
            .ToDictionary(g => g.Key, g => (g.Sum(x => x.Quantity), g.Sum(x => x.Amount)));

    /// <summary>Trimmed text with every run of whitespace collapsed to one space; null reads as empty.</summary>
    private static string NormalizeText(string? text) =>
        System.Text.RegularExpressions.Regex.Replace((text ?? string.Empty).Trim(), @"\s+", " ");

    /// <summary>
    /// Compared after trimming and collapsing whitespace, but ordinally, so "Paid  cash\n" equals
    /// "Paid cash" while "paid cash" does not.
    /// </summary>
    internal static bool TextDiffers(string stored, string fromTally)
    {
        return !string.Equals(NormalizeText(stored), NormalizeText(fromTally), StringComparison.Ordinal);
    }

    /// <summary>
    /// Undoes unsaved work after a failed save so the next save does not repeat it. Added entities
    /// are detached, so a voucher that is added again later is inserted only once, and modified
    /// ones go back to Unchanged. Deleted entries are left as they are.
    /// </summary>
    private void DiscardUnsavedChanges()
    {
        var pending = _db.ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Modified or EntityState.Added)
            .ToList();
        foreach (var entry in pending)
        {
            entry.State = entry.State == EntityState.Added ? EntityState.Detached : EntityState.Unchanged;
        }
    }

    /// <summary>
    /// One semaphore with a single slot per company id makes a second import of that company wait.
    /// The CurrentCount check only logs, and the wait happens either way.
    /// </summary>
    public async Task<TallyVouchersImportResultDto> Handle(ImportTallyVouchersCommand request, CancellationToken ct)
    {
        // EF Core DbContext is NOT thread-safe: every import of a company is serialised.
        System.Threading.SemaphoreSlim gate = CompanyImportGates.GetOrAdd(request.CompanyId, _ => new System.Threading.SemaphoreSlim(1, 1));

        if (gate.CurrentCount == 0)
        {
            _logger.LogWarning(
                "Another Tally import for company {CompanyId} is still running - this one waits for it "
                + "(two sync agents at once?)",
                request.CompanyId);
        }

        // If this wait is cancelled it throws before the try, so the gate is released only by a
        // run that actually entered it.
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

    /// <summary>
    /// Finds vouchers created by the import user in the date range that this sync did not claim.
    /// For each, in date then creation order, it looks for a claimed voucher of another type
    /// created later that IsSameEntry reports as the same entry, and cancels the old one. Each
    /// replacement is used at most once, and failures only produce notes and log lines. Returns the
    /// number cancelled.
    /// </summary>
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
            // Starts from an empty tracker so leftovers from earlier steps are not saved by the
            // cancellations below.
            _db.ChangeTracker.Clear();

            var candidates = new List<TallyVoucherFacts>();
            // Ids are queried 300 at a time so each Contains filter stays bounded.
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
                    // Only vouchers this sync claimed can stand in for an old one; everything else
                    // on those days is ignored.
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
            foreach (var old in candidates.OrderBy(c => c.Date).ThenBy(c => c.CreatedAtUtc))
            {
                if (!replacements.TryGetValue(old.Date, out var dayList))
                {
                    continue;
                }

                // A twin must be newer than the old voucher and of a different type. Example: an
                // old Receipt No. 12 and a claimed, later Journal No. 5 on the same date that
                // IsSameEntry accepts make a pair.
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
                    // Cleared before each reload so a cancellation that failed earlier in this
                    // loop is not saved along with this one.
                    _db.ChangeTracker.Clear();
                    var voucher = await _db.Vouchers.FirstOrDefaultAsync(v => v.Id == old.Id && v.CompanyId == companyId, ct);
                    // The voucher is read again because the loaded facts are only a snapshot; one
                    // that is gone or already cancelled is skipped without a note.
                    if (voucher == null || voucher.Status == VoucherStatus.Cancelled)
                    {
                        continue;
                    }

                    // The reason text is capped at 120 characters.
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

    /// <summary>
    /// Records the new notes, then closes open issues: the voucher-type, modified and replaced
    /// kinds for vouchers settled by applied alterations, and the audit kinds for every claimed
    /// voucher. Any failure is logged and swallowed.
    /// </summary>
    private async Task SaveIssueNotesAsync(
        Guid companyId,
        List<TallyIssueNote> notes,
        HashSet<Guid> settled,
        HashSet<Guid> claimed,
        CancellationToken ct)
    {
        try
        {
            _db.ChangeTracker.Clear();
            if (notes.Count > 0)
            {
                await TallySyncIssueRecorder.RecordAsync(_db, companyId, notes, ct);
            }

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

    /// <summary>
    /// Applies each alteration on its own inside the database's execution strategy. A failure is
    /// collected for an issue note, and only the first 10 failures get their own warning. The
    /// tracker is cleared after every alteration, so one failure cannot leak into the next. Returns
    /// the alterations that ApplyOneAlterationAsync reported as applied.
    /// </summary>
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
                var strategy = _db.Database.CreateExecutionStrategy();
                // A false result is neither a failure nor applied, so that alteration shows up in
                // no count.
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
                if (failed <= 10)
                {
                    warnings.Add($"Voucher {DescribeVoucher(alteration.Source)}: was edited in Tally but could not be updated here ({ex.GetBaseException().Message}) - it is tried again on the next import.");
                }
            }
            finally
            {
                _db.ChangeTracker.Clear();
            }
        }

        if (applied.Count > 0)
        {
            warnings.Add($"{applied.Count} voucher(s) that were EDITED in Tally after they were first imported were updated here to match Tally (amount / ledgers / party / date / items / narration).");
            // Only alterations whose debit total moved by at least 0.005 are listed, and at most
            // 10 of them.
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

    /// <summary>
    /// The import itself: parses the file, creates the vouchers Tally has and ConnectERP lacks
    /// (matched by idempotency key), rewrites the ones edited in Tally since, and then runs the
    /// clean-ups, issue notes and audit of the handler's other parts.
    /// </summary>
    private async Task<TallyVouchersImportResultDto> HandleCoreAsync(ImportTallyVouchersCommand request, CancellationToken ct)
    {
        var companyId = request.CompanyId;
        var importerId = SystemUsers.TallyImportUserId;
        var warnings = new List<string>();
        var skippedDetails = new List<TallySkippedVoucherDetailDto>();
        TallyVoucherParseResult parse;
        // The file is closed right after parsing; the tolerant parser returns the vouchers it
        // could read together with a list of problems.
        await using (var file = File.OpenRead(request.FilePath))
        {
            parse = TallyXmlParser.ParseVouchersTolerant(file);
        }
        // Each parse problem becomes both a warning and a ParseError skip detail without voucher
        // fields; these are added to the skipped count at the end, not through Skip.
        foreach (var problem in parse.Problems)
        {
            warnings.Add(problem.Description);
            skippedDetails.Add(new TallySkippedVoucherDetailDto(null, null, null, "ParseError", problem.Description));
        }

        var parsed = parse.Vouchers;
        // A non-null LedgerOnly on the request overrides the company setting.
        var ledgerOnly = request.LedgerOnly ?? await TallyLedgerBase.IsEnabledForCompanyAsync(_db, companyId, ct);

        var typesByName = new Dictionary<string, VoucherType>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in await _db.VoucherTypes.Where(t => t.CompanyId == companyId).ToListAsync(ct))
            typesByName.TryAdd(t.Name, t);
        // Keys are trimmed and compared case-insensitively, and the first row wins, so "Cash " and
        // "cash" map to one id.
        static Dictionary<string, Guid> ByName<T>(IEnumerable<T> rows, Func<T, string> name, Func<T, Guid> id)
        {
            var map = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows) map.TryAdd(name(r).Trim(), id(r));
            return map;
        }
        var ledgersByName = ByName(await _db.Ledgers.AsNoTracking().Where(l => l.CompanyId == companyId)
            .Select(l => new { l.Name, l.Id }).ToListAsync(ct), x => x.Name, x => x.Id);
        var itemsByName = ByName(await _db.StockItems.AsNoTracking().Where(i => i.CompanyId == companyId)
            .Select(i => new { i.Name, i.Id }).ToListAsync(ct), x => x.Name, x => x.Id);
        var unitsBySymbol = ByName(await _db.Units.AsNoTracking().Where(u => u.CompanyId == companyId)
            .Select(u => new { u.Symbol, u.Id }).ToListAsync(ct), x => x.Symbol, x => x.Id);
        var stockGroupsByName = ByName(await _db.StockItemGroups.AsNoTracking().Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Name, g.Id }).ToListAsync(ct), x => x.Name, x => x.Id);
        // The result reports growth of these maps past these counts as ledgers and items created.
        int ledgersBefore = ledgersByName.Count, itemsBefore = itemsByName.Count;
        Dictionary<Guid, string> ledgerNamesById = new();

        // Vouchers imported before, found by the same key (deleted ones too, so they are not re-created).
        var keys = parsed.Select(v => BuildIdempotencyKey(companyId, v)).Distinct().ToList();
        var existing = new Dictionary<Guid, Voucher>();
        foreach (var chunk in keys.Chunk(500))
        {
            foreach (var ev in await _db.Vouchers.IgnoreQueryFilters().AsNoTracking()
                         .Include(v => v.Lines).Include(v => v.ItemLines)
                         .Where(v => v.CompanyId == companyId && chunk.Contains(v.IdempotencyKey)).ToListAsync(ct))
                existing.TryAdd(ev.IdempotencyKey, ev);
        }

        var pending = new List<PendingVoucher>();
        var alterations = new List<TallyAlteration>();
        var claimed = new HashSet<Guid>();
        var seenKeys = new HashSet<Guid>();
        var typesUsed = new HashSet<Guid>();
        int typesCreated = 0, already = 0, rejected = 0, notImported = 0, excludedLedgerOnly = 0, ignoredEmpty = 0, mfgJournals = 0;
        // Every skip raises notImported and adds a detail row with the voucher's number, type and
        // date.
        void Skip(ParsedTallyVoucher v, string kind, string reason)
        {
            notImported++;
            skippedDetails.Add(new TallySkippedVoucherDetailDto(v.VoucherNumber, v.VoucherTypeName, v.VoucherDate, kind, reason));
        }

        foreach (var v in parsed)
        {
            // Cancelled and optional vouchers are skipped before their key is taken, so they never
            // count as duplicates.
            if (v.IsCancelled || v.IsOptional)
            {
                Skip(v, v.IsCancelled ? "Cancelled" : "Optional", v.IsCancelled ? "Cancelled in Tally" : "Optional (memo) voucher in Tally");
                continue;
            }
            var key = BuildIdempotencyKey(companyId, v);
            // A second voucher in the file with the same key is skipped as a duplicate.
            if (!seenKeys.Add(key))
            {
                Skip(v, "Duplicate", "The same voucher appears twice in the file");
                continue;
            }

            // The type is resolved, and possibly created, before the ledger-only filter, so
            // excluded vouchers still count in types used.
            var (type, wasCreated) = await ResolveOrCreateVoucherTypeAsync(companyId, v.VoucherTypeName.Trim(), typesByName, ct);
            if (wasCreated) typesCreated++;
            typesUsed.Add(type.Id);
            // Excluded vouchers get their own counter and are not added to notImported or the skip
            // details.
            if (ledgerOnly && TallyLedgerBase.IsInventoryOnly(type.Category))
            {
                excludedLedgerOnly++;
                continue;
            }

            var snapped = SnapToPaise(v.LedgerEntries);
            var lines = new List<VoucherLineInput>();
            // snapped runs parallel to LedgerEntries; entries whose snapped amount is zero or
            // below, or whose ledger name is blank, produce no line.
            for (var i = 0; i < v.LedgerEntries.Count; i++)
            {
                var entry = v.LedgerEntries[i];
                if (snapped[i] <= 0m || string.IsNullOrWhiteSpace(entry.LedgerName)) continue;
                var ledgerId = await GetOrCreateLedgerAsync(companyId, entry.LedgerName.Trim(), "Suspense A/c", ledgersByName, ct);
                lines.Add(new VoucherLineInput(ledgerId, entry.IsDebit ? BalanceType.Debit : BalanceType.Credit, snapped[i], null));
            }
            var items = new List<VoucherItemLineInput>();
            if (!ledgerOnly)
            {
                // Zero-quantity or unnamed stock entries are dropped; quantity and amount are
                // stored as absolute values, with direction kept only in IsInward.
                foreach (var inv in v.InventoryEntries.Where(e => !string.IsNullOrWhiteSpace(e.StockItemName) && e.Quantity != 0m))
                {
                    var itemId = await GetOrCreateStockItemAsync(companyId, inv.StockItemName.Trim(), itemsByName, unitsBySymbol, stockGroupsByName, ct);
                    items.Add(new VoucherItemLineInput(itemId, Math.Abs(inv.Quantity), inv.Rate, Math.Abs(inv.Amount), null!, inv.IsInward));
                }
            }
            // A voucher left with neither lines nor items is counted as empty, not as skipped.
            if (lines.Count == 0 && items.Count == 0)
            {
                ignoredEmpty++;
                continue;
            }

            // The reverse map is rebuilt only when the ledger map has grown, and for each id it
            // keeps the first name.
            if (ledgerNamesById.Count != ledgersByName.Count)
                ledgerNamesById = ledgersByName.GroupBy(kv => kv.Value).ToDictionary(g => g.Key, g => g.First().Key);
            // When TryBalance fails the voucher is rejected with the difference it reports; when
            // it succeeds, lines is replaced by its output.
            if (lines.Count > 0 && !TryBalance(lines, ledgerNamesById, out lines, out var imbalance))
            {
                rejected++;
                Skip(v, "Rejected", $"Dr and Cr differ by {imbalance:0.00}: {DescribeEntries(v)}");
                continue;
            }

            // Example: key 3f2a9c1e-… with a blank Tally number gives "T-3F2A9C1E".
            var number = string.IsNullOrWhiteSpace(v.VoucherNumber)
                ? "T-" + key.ToString("N")[..8].ToUpperInvariant()
                : FitText(v.VoucherNumber.Trim(), MaxVoucherNumberLength, out _);
            var narration = FitText(v.Narration ?? string.Empty, MaxNarrationLength, out var narrationCut);
            if (narrationCut) warnings.Add($"Voucher {DescribeVoucher(v)}: narration shortened to {MaxNarrationLength} characters.");
            // The party ledger is set only when its name is already known here; no ledger is
            // created for it.
            Guid? partyId = v.PartyLedgerName is { } pn && ledgersByName.TryGetValue(pn.Trim(), out var pid) ? pid : null;
            // tallyDebit comes from the raw Tally amounts and newDebit from the balanced lines, so
            // any gap between the two shows how much snapping and balancing moved the total.
            var tallyDebit = Math.Round(v.LedgerEntries.Where(e => e.IsDebit).Sum(e => e.Amount), 2, MidpointRounding.AwayFromZero);
            var newDebit = Math.Round(lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount), 2, MidpointRounding.AwayFromZero);

            if (existing.TryGetValue(key, out var ev))
            {
                // A voucher deleted or cancelled here stays that way and is not brought back by
                // the import.
                if (ev.IsDeleted || ev.Status == VoucherStatus.Cancelled)
                {
                    Skip(v, "DeletedInErp", "Deleted or cancelled in ConnectERP - not imported again");
                    continue;
                }
                claimed.Add(ev.Id);
                // A party is compared only when it resolved, so a missing party never counts as a
                // change.
                var changed = ev.VoucherTypeId != type.Id || ev.VoucherDate != v.VoucherDate
                    || LedgerLinesDiffer(ev.Lines, lines) || ItemLinesDiffer(ev.ItemLines, items)
                    || TextDiffers(ev.Narration ?? string.Empty, narration)
                    || (partyId.HasValue && ev.PartyLedgerId != partyId);
                if (changed)
                {
                    // The new type id and number are passed only when the type changed; otherwise
                    // they are null.
                    alterations.Add(new TallyAlteration(ev.Id, v, v.VoucherDate, narration, v.ReferenceNumber, partyId,
                        lines, items, true, DebitTotal(ev), newDebit, tallyDebit,
                        ev.VoucherTypeId != type.Id ? type.Id : null, ev.VoucherTypeId != type.Id ? number : null,
                        NewTypeName: type.Name, OldNumber: ev.VoucherNumber));
                }
                else
                {
                    // An unchanged voucher counts as already imported and also as not imported.
                    already++;
                    notImported++;
                }
                continue;
            }

            try
            {
                // Errors from building or posting the voucher reject it here, before anything is
                // tracked by the context.
                var voucher = new Voucher(companyId, type.Id, number, v.VoucherDate, key, narration, v.ReferenceNumber);
                voucher.CreatedByUserId = importerId;
                if (partyId.HasValue) voucher.SetPartyLedger(partyId);
                AddVoucherLines(voucher, lines, v, ledgersByName);
                foreach (var item in items)
                    voucher.AddItemLine(item.StockItemId, item.Quantity, item.Rate, item.Amount, item.Narration, item.IsInward);
                if (!string.IsNullOrWhiteSpace(v.Irn))
                    voucher.SetEInvoiceDetails(v.Irn, v.IrnAckNo, v.IrnAckDate, v.IrnQrCode);
                voucher.Post(type.IsApprovalRequired, type.Category);
                pending.Add(new PendingVoucher(voucher, v, key, type.Id, number, tallyDebit, DebitTotal(voucher)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                rejected++;
                Skip(v, "Rejected", ex.GetBaseException().Message);
            }
        }

        // New vouchers are saved in chunks; a chunk that fails is retried one voucher at a time.
        var saved = new List<PendingVoucher>();
        foreach (var chunk in pending.Chunk(VoucherSaveChunkSize))
        {
            // The whole chunk is tracked and saved in one call.
            _db.Vouchers.AddRange(chunk.Select(p => p.Voucher));
            try
            {
                await _db.SaveChangesAsync(ct);
                saved.AddRange(chunk);
                continue;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Saving a chunk of {Count} Tally vouchers failed - retrying one by one", chunk.Length);
                // The failed chunk's added vouchers are detached so each can be added and saved
                // again on its own.
                DiscardUnsavedChanges();
            }
            foreach (var p in chunk)
            {
                _db.Vouchers.Add(p.Voucher);
                try
                {
                    await _db.SaveChangesAsync(ct);
                    saved.Add(p);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Each single-voucher failure is undone right away so the next voucher saves
                    // alone.
                    DiscardUnsavedChanges();
                    rejected++;
                    Skip(p.Source, "Rejected", ex.GetBaseException().Message);
                }
            }
        }
        // Newly saved vouchers are claimed too, so the replacement search can pair them and the
        // audit sees them.
        claimed.UnionWith(saved.Select(p => p.Voucher.Id));
        mfgJournals = saved.Count(p => p.Source.IsManufacturingJournal);
        await SyncVoucherNumberingCountersAsync(companyId, typesByName, ct);
        // Cleared before alterations so nothing still tracked from the saves goes along with them.
        _db.ChangeTracker.Clear();

        var failures = new List<(TallyAlteration, string)>();
        var applied = await ApplyTallyAlterationsAsync(companyId, alterations, ledgersByName, warnings, failures, ct);
        var notes = failures.Select(f => new TallyIssueNote("ModifiedInTally", f.Item1.VoucherId,
            $"Voucher {DescribeVoucher(f.Item1.Source)} was edited in Tally but could not be updated here: {f.Item2}",
            TallyAmount: f.Item1.TallyDebit, ErpAmount: f.Item1.OldDebit)).ToList();
        // Failed alterations count as not imported and become ModifiedInTally notes carrying the
        // Tally and stored amounts.
        notImported += failures.Count;

        int ledgerBaseConverted = 0, ledgerBaseCancelled = 0;
        if (parsed.Count > 0)
        {
            // The range spans every parsed voucher, including skipped and rejected ones.
            var from = parsed.Min(v => v.VoucherDate);
            var to = parsed.Max(v => v.VoucherDate);
            if (ledgerOnly)
                (ledgerBaseConverted, ledgerBaseCancelled) = await HealToLedgerBaseAsync(companyId, from, to, warnings, ct);
            // Loaded after the saves, so vouchers created in this run are in the list.
            var known = await _db.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId && v.VoucherDate >= from && v.VoucherDate <= to).ToListAsync(ct);
            var typeNames = await _db.VoucherTypes.AsNoTracking().Where(t => t.CompanyId == companyId)
                .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
            await ReplaceSupersededVouchersAsync(companyId, from, to, known, claimed, id => TypeName(typeNames, id),
                notes, new List<Guid>(), warnings, ct);
        }
        await SaveIssueNotesAsync(companyId, notes, applied.Select(a => a.VoucherId).ToHashSet(), claimed, ct);

        // Only a fully read file with no parse problems is marked as a complete batch.
        var reliable = parse.XmlComplete && parse.Problems.Count == 0;
        var audit = await BuildAuditAsync(request, parsed, claimed, reliable, ct);
        // Only new vouchers whose stored debit differs from Tally's by at least 0.005 are listed.
        var differences = saved.Where(p => Math.Abs(p.Amount - p.DebitInErp) >= 0.005m)
            .Select(p => new TallyValueDifferenceDto(p.Source.VoucherTypeName, p.Number, p.Source.VoucherDate, p.Amount, p.DebitInErp, p.Source.TallyGuid))
            .ToList();
        // Parse problems were not counted in notImported, so they are added here.
        var skippedCount = notImported + parse.Problems.Count;

        // Types used minus types created gives the existing types that were used. The Tally debit
        // total covers all non-cancelled parsed vouchers, including optional and rejected ones,
        // and the stored total adds saved vouchers to the new debits of applied alterations.
        // Example incomplete reason: 2 problems in a cut-off file gives "2 voucher element(s)
        // could not be read and the XML was cut off".
        return new TallyVouchersImportResultDto(
            saved.Count, skippedCount, typesCreated, typesUsed.Count - typesCreated,
            ledgersByName.Count - ledgersBefore, itemsByName.Count - itemsBefore, CapWarnings(warnings),
            ManufacturingJournalsCreated: mfgJournals,
            VouchersModifiedInTallyNotSynced: failures.Count,
            SkippedDetails: skippedDetails,
            VouchersFound: parse.VoucherElementsSeen,
            VouchersAlreadyImported: already,
            VouchersRejected: rejected,
            BatchComplete: reliable,
            IncompleteReason: reliable ? null : $"{parse.Problems.Count} voucher element(s) could not be read{(parse.XmlComplete ? "" : " and the XML was cut off")}",
            DebitTotalFound: parsed.Where(v => !v.IsCancelled).Sum(v => Math.Round(v.LedgerEntries.Where(e => e.IsDebit).Sum(e => e.Amount), 2, MidpointRounding.AwayFromZero)),
            DebitTotalInErp: saved.Sum(p => p.DebitInErp) + applied.Sum(a => a.NewDebit),
            VouchersIgnoredEmpty: parse.EmptyPlaceholders + ignoredEmpty,
            ImportEngineLevel: ImportEngineLevel,
            ValueDifferences: differences,
            ValueDifferenceCount: differences.Count,
            ErpAudit: audit,
            LedgerOnlyApplied: ledgerOnly,
            VouchersExcludedLedgerOnly: excludedLedgerOnly,
            LedgerOnlyVouchersConverted: ledgerBaseConverted,
            LedgerOnlyVouchersCancelled: ledgerBaseCancelled,
            VouchersAlteredFromTally: applied.Count);
    }
}
