using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Numbering;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace BranoRel.Application.Features.BranchSync.Services;

public sealed class SyncVoucherApplier
{
    private readonly IApplicationDbContext _db;
    private readonly Guid _companyId;
    private readonly SyncMasterResolver _masters;
    private readonly bool _recoveryMode;
    private List<BranchSeriesInfo>? _allSeries;

    private readonly Dictionary<Guid, (string? Prefix, string? Suffix)> _series = new();

    public SyncVoucherApplier(IApplicationDbContext db, Guid companyId, bool recoveryMode = false)
    {
        _db = db;
        _companyId = companyId;
        _recoveryMode = recoveryMode;
        _masters = new SyncMasterResolver(db, companyId);
    }

    /// <summary>Drop cached master lookups — see <see cref="SyncMasterResolver.Reset"/>.</summary>
    public void ResetCaches() => _masters.Reset();

    public async Task ApplyAsync(
        Guid branchId, string branchCode, SyncIngestionEnvelope envelope, CancellationToken ct)
    {
        if (!string.Equals(envelope.EntityType, "Voucher", StringComparison.OrdinalIgnoreCase))
        {
            throw new SyncApplyException($"Unsupported record type '{envelope.EntityType}'.");
        }

        SyncVoucherPayload payload;
        try
        {
            payload = SyncJson.Deserialize<SyncVoucherPayload>(envelope.PayloadJson);
        }
        catch (Exception ex)
        {
            throw new SyncApplyException($"Unreadable voucher data: {ex.Message}");
        }

        var isDelete = string.Equals(envelope.Operation, "Delete", StringComparison.OrdinalIgnoreCase);
        await ApplyPayloadAsync(branchId, branchCode, payload, isDelete, envelope.EntityId, ct);
    }

    /// <summary>
    /// Apply one typed voucher payload — the entry point of the branch sync client, which holds the
    /// payload object directly rather than a serialized envelope.
    /// </summary>
    public async Task ApplyPayloadAsync(
        Guid branchId, string branchCode, SyncVoucherPayload payload, bool isDelete,
        Guid entityId, CancellationToken ct)
    {
        // Deletes are still accepted from payloads older than schema 2, because a delete needs no
        // lines.
        if (payload is null || (payload.Schema < 2 && !isDelete))
        {
            throw new SyncApplyException(
                "This voucher was sent by an older Sync Center version without its lines. " +
                "Update ElraTro at the branch; it will be re-sent automatically.");
        }

        // The idempotency key is the branch's client-generated InvoiceId (newer payloads carry it
        // explicitly; the envelope's entity id is that same id otherwise).
        var key = payload.IdempotencyKey != Guid.Empty ? payload.IdempotencyKey : entityId;

        // IgnoreQueryFilters is used so soft-deleted vouchers are found too. A resend can then
        // restore one instead of inserting a duplicate under the same key.
        var existing = await _db.Vouchers.IgnoreQueryFilters()
            .Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.CompanyId == _companyId && v.BranchId == branchId && v.IdempotencyKey == key, ct);

        if (isDelete || payload.IsDeleted)
        {
            if (existing is not null && !existing.IsDeleted)
            {
                existing.IsDeleted = true;
                existing.DeletedAtUtc = DateTimeOffset.UtcNow;
            }

            // Already gone / already deleted: nothing to do (idempotent).
            await _db.SaveChangesAsync(ct);
            return;
        }

        var voucherType = await _masters.VoucherTypeAsync(
            payload.VoucherTypeName, payload.Category, ct);

        // The HQ number is decided before masters are resolved, because it needs the existing
        // voucher and the voucher type.
        var hqNumber = await HqNumberAsync(branchId, branchCode, payload, existing, voucherType, ct);

        // Resolve every master the voucher needs (HQ uses branch names verbatim; creates missing ones).
        var ledgerLines = new List<(Guid LedgerId, SyncLedgerLine Line)>();
        foreach (var line in payload.Lines)
        {
            ledgerLines.Add((await _masters.LedgerAsync(line.LedgerName, line.GroupName, ct), line));
        }

        var itemLines = new List<(Guid ItemId, SyncItemLine Line)>();
        foreach (var line in payload.ItemLines)
        {
            itemLines.Add((await _masters.StockItemAsync(line, ct), line));
        }

        var partyLedgerId = await _masters.OptionalLedgerAsync(payload.PartyLedgerName, ct);

        if (existing is null)
        {
            // The clash check runs before the voucher is built, so a conflicting number throws
            // before anything is added to the context.
            await EnsureNumberFreeAsync(voucherType, hqNumber, payload.VoucherDate,
                exceptId: null, branchCode, ct);

            var voucher = new Voucher(_companyId, voucherType.Id, hqNumber, payload.VoucherDate,
                idempotencyKey: key, narration: payload.Narration, referenceNumber: payload.ReferenceNumber);

            // Restore-from-sync: keep the voucher's own id when it is free so nothing keyed by
            // voucher id drifts.
            if (_recoveryMode && payload.VoucherId != Guid.Empty
                && !await _db.Vouchers.IgnoreQueryFilters().AnyAsync(v => v.Id == payload.VoucherId, ct))
            {
                voucher.AssignRecoveredId(payload.VoucherId);
            }

            voucher.SetBranchId(branchId);

            AddLines(voucher, ledgerLines, itemLines);
            SetParty(voucher, partyLedgerId, payload.Party);
            ApplyStatus(voucher, payload.Status, voucherType.Category);

            _db.Vouchers.Add(voucher);

            // Statutory records are added after the voucher, so they share its id, and one
            // SaveChanges writes both.
            await ApplyStatutoryAsync(voucher, payload.Statutory, $"branch {branchCode}", ct);
            await _db.SaveChangesAsync(ct);
            return;
        }

        // ---- Existing voucher: edit / status transition ----

        // A number that is on an e-Invoice / e-Way Bill cannot change.
        var numberTaken = !_recoveryMode
            && !string.Equals(existing.VoucherNumber, hqNumber, StringComparison.Ordinal)
            && await VoucherEditLock.IsNumberLockedAsync(_db, existing, ct);

        if (numberTaken)
        {
            throw new SyncApplyException(
                $"Voucher {existing.VoucherNumber} is on an e-Invoice / e-Way Bill, so its number cannot change " +
                $"(branch {branchCode} sent it as {payload.VoucherNumber}). Correct the number at the branch back to {existing.VoucherNumber}.");
        }

        if (!string.Equals(existing.VoucherNumber, hqNumber, StringComparison.Ordinal))
        {
            await EnsureNumberFreeAsync(voucherType, hqNumber, payload.VoucherDate,
                exceptId: existing.Id, branchCode, ct);
        }

        // A resend of an invoice the HQ had deleted restores it.
        if (existing.IsDeleted)
        {
            existing.IsDeleted = false;
            existing.DeletedAtUtc = null;
        }

        // Re-sending a voucher the HQ has cancelled must stay cancelled.
        if (existing.Status == VoucherStatus.Cancelled)
        {
            await ApplyStatutoryAsync(existing, payload.Statutory, $"branch {branchCode}", ct);
            await _db.SaveChangesAsync(ct);
            return;
        }

        if (payload.Status == VoucherStatus.Cancelled)
        {
            // Statutory details are applied before Cancel, so a cancelled IRN or EWB is recorded
            // in the same save as the cancellation.
            await ApplyStatutoryAsync(existing, payload.Statutory, $"branch {branchCode}", ct);
            existing.Cancel($"Cancelled at branch {branchCode}");
            await _db.SaveChangesAsync(ct);
            return;
        }

        await ReplaceLinesAsync(existing, voucherType, hqNumber, payload,
            ledgerLines, itemLines, partyLedgerId, ct);
    }

    private async Task ReplaceLinesAsync(
        Voucher existing, VoucherType voucherType, string hqNumber, SyncVoucherPayload payload,
        List<(Guid LedgerId, SyncLedgerLine Line)> ledgerLines,
        List<(Guid ItemId, SyncItemLine Line)> itemLines, Guid? partyLedgerId, CancellationToken ct)
    {
        // Replace lines + statutory details in one unit so a retry can't leave HQ half old / half new.
        var inMemory = _db.Database.ProviderName?.Contains("InMemory", StringComparison.OrdinalIgnoreCase) == true;

        async Task ReplaceAsync()
        {
            // Relational providers delete with one DELETE statement each; the InMemory provider has
            // no ExecuteDelete, so it uses the tracked path.
            if (inMemory)
            {
                // On the tracked path, bill allocations are not removed explicitly.
                var oldLines = await _db.VoucherLines.Where(l => l.VoucherId == existing.Id).ToListAsync(ct);
                _db.VoucherLines.RemoveRange(oldLines);
                var oldItemLines = await _db.VoucherItemLines.Where(l => l.VoucherId == existing.Id).ToListAsync(ct);
                _db.VoucherItemLines.RemoveRange(oldItemLines);
            }
            else
            {
                var oldLineIds = await _db.VoucherLines
                    .Where(l => l.VoucherId == existing.Id).Select(l => l.Id).ToListAsync(ct);

                if (oldLineIds.Count > 0)
                {
                    // Bill allocations that point at the old lines are deleted before the lines
                    // themselves, because an ExecuteDelete on the lines alone would leave
                    // allocations pointing at removed rows.
                    await _db.BillAllocations.Where(b => oldLineIds.Contains(b.VoucherLineId)).ExecuteDeleteAsync(ct);
                    await _db.VoucherLines.Where(l => l.VoucherId == existing.Id).ExecuteDeleteAsync(ct);
                }

                await _db.VoucherItemLines.Where(l => l.VoucherId == existing.Id).ExecuteDeleteAsync(ct);
            }

            // ChangeType is called only when the type or number really differs, so an unchanged
            // voucher keeps its type and number as they are.
            if (existing.VoucherTypeId != voucherType.Id || existing.VoucherNumber != hqNumber)
            {
                existing.ChangeType(voucherType.Id, hqNumber);
            }

            existing.UpdateDetails(payload.VoucherDate, payload.Narration, payload.ReferenceNumber);
            existing.LastModifiedAtUtc = DateTimeOffset.UtcNow;

            // AddLines returns the new lines so they can be added to their DbSets explicitly. The
            // old lines were deleted outside the change tracker, so the voucher's collection alone
            // would not be relied on here.
            var (lines, newItemLines) = AddLines(existing, ledgerLines, itemLines);
            _db.VoucherLines.AddRange(lines);
            _db.VoucherItemLines.AddRange(newItemLines);

            SetParty(existing, partyLedgerId, payload.Party);
            await ApplyStatutoryAsync(existing, payload.Statutory, "the branch", ct);

            // Re-derive the status from the new lines; an approved voucher the branch has since
            // posted is posted here too, and any other posted, pending or approved voucher only has
            // its balance revalidated.
            switch (existing.Status)
            {
                case VoucherStatus.Draft:
                case VoucherStatus.Approved when payload.Status == VoucherStatus.Posted:
                    ApplyStatus(existing, payload.Status, voucherType.Category);
                    break;
                case VoucherStatus.Posted or VoucherStatus.PendingApproval or VoucherStatus.Approved:
                    existing.RevalidateBalance(voucherType.Category);
                    break;
            }

            await _db.SaveChangesAsync(ct);
        }

        if (inMemory)
        {
            await ReplaceAsync();
            return;
        }

        // The context's execution strategy wraps the transaction, so a transient failure retries
        // the whole replacement.
        var strategy = _db.Database.CreateExecutionStrategy();
        // BeginTransactionAsync has to run inside the strategy delegate. A retrying execution
        // strategy rejects a user-started transaction that sits outside it.
        await strategy.ExecuteAsync(async () =>
        {
            // The transaction is disposed without a commit if ReplaceAsync throws, so the DELETEs
            // that already ran are rolled back.
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            await ReplaceAsync();
            await tx.CommitAsync(ct);
        });
    }

    /// <summary>
    /// Decide the HQ number for a branch voucher. Recovery, an unchanged number, a voucher with
    /// e-Invoice / e-Way Bill details, a number in the branch's own series, or a pre-series number
    /// that clashes with nothing keep the branch number; otherwise the branch series makes an HQ number.
    /// </summary>
    private async Task<string> HqNumberAsync(
        Guid branchId, string branchCode, SyncVoucherPayload payload, Voucher? existing,
        VoucherType voucherType, CancellationToken ct)
    {
        var number = (payload.VoucherNumber ?? string.Empty).Trim();

        if (_recoveryMode)
        {
            return number;
        }

        // The branch number may already have been stored as "branchCode/number". If either form
        // matches the existing voucher, the stored number is returned unchanged, so a resend never
        // renumbers it.
        var prefixed = $"{branchCode}/{number}";
        if (existing is not null
            && (string.Equals(existing.VoucherNumber, number, StringComparison.Ordinal)
                || string.Equals(existing.VoucherNumber, prefixed, StringComparison.Ordinal)))
        {
            return existing.VoucherNumber;
        }

        var statutory = payload.Statutory;
        // A voucher that carries e-Invoice or e-Way Bill details keeps the branch number as it was
        // sent, because that number is the one on the statutory documents.
        if (statutory is not null && !statutory.IsEmpty)
        {
            return number;
        }

        // Series are cached per branch for the applier's lifetime. A missing branch caches (null,
        // null) and is not looked up again.
        if (!_series.TryGetValue(branchId, out var series))
        {
            series = (await _db.Branches.IgnoreQueryFilters().AsNoTracking()
                            .FirstOrDefaultAsync(b => b.Id == branchId, ct))
                         ?.EffectiveNumberSeries ?? (null, null);
            _series[branchId] = series;
        }

        if (BranchNumberSeries.Carries(number, series.Prefix, series.Suffix))
        {
            return number;
        }

        if (await PreSeriesNumberIsSafeAsync(branchId, number, payload.VoucherDate, voucherType, ct))
        {
            return number;
        }

        return BranchNumberSeries.HqNumber(number, branchCode, series.Prefix, series.Suffix);
    }

    private async Task<bool> PreSeriesNumberIsSafeAsync(
        Guid branchId, string number, DateOnly date, VoucherType voucherType, CancellationToken ct)
    {
        if (number.Length == 0)
        {
            return false;
        }

        // A number that looks like one of this voucher type's own series is not safe.
        if (BranchSeriesRules.LooksGeneratedBy(number, voucherType.Prefix, voucherType.Suffix))
        {
            return false;
        }

        // Non-HQ branch series are loaded once for each applier instance and reused for every
        // voucher it applies.
        _allSeries ??= (await _db.Branches.IgnoreQueryFilters().AsNoTracking()
                .Where(b => b.CompanyId == _companyId && !b.IsHeadquarters)
                .ToListAsync(ct))
            .Select(BranchSeriesRules.Info)
            .ToList();

        // The number is also unsafe when it falls inside another branch's prefix or suffix series,
        // because that branch could later send the same number.
        if (_allSeries.Any(o => o.BranchId != branchId
                                && BranchNumberSeries.Carries(number, o.Prefix, o.Suffix)))
        {
            return false;
        }

        // The clash check covers only the financial year of the voucher date. The upper bound is
        // exclusive.
        var from = BranchNumberSeries.FinancialYearStart(date);
        var to = from.AddYears(1);
        return !await _db.Vouchers.AsNoTracking().AnyAsync(
            v => v.CompanyId == _companyId && v.VoucherTypeId == voucherType.Id
                 && v.VoucherNumber == number && v.VoucherDate >= from && v.VoucherDate < to, ct);
    }

    /// <summary>
    /// Fail fast, naming the branch and the real fix, when HQ already has a (different) voucher of
    /// this type with the number this branch wants in the same financial year. A number used in an
    /// earlier year is not a conflict.
    /// </summary>
    private async Task EnsureNumberFreeAsync(
        VoucherType voucherType, string number, DateOnly date, Guid? exceptId, string branchCode,
        CancellationToken ct)
    {
        // Recovery replays vouchers as they were saved, so no clash check applies.
        if (_recoveryMode)
        {
            return;
        }

        var from = BranchNumberSeries.FinancialYearStart(date);
        var to = from.AddYears(1); // exclusive

        var taken = await _db.Vouchers.AsNoTracking().FirstOrDefaultAsync(v =>
            v.CompanyId == _companyId
            && v.VoucherTypeId == voucherType.Id
            && v.VoucherNumber == number
            && v.Id != (exceptId ?? Guid.Empty)
            && v.VoucherDate >= from && v.VoucherDate < to,
            ct);

        if (taken is not null)
        {
            throw new SyncApplyException(
                $"{voucherType.Name} number {number} is already used at HQ in this financial year ({(taken.BranchId is not null ? "by another branch voucher" : "by an HQ voucher")} dated {taken.VoucherDate:dd-MMM-yyyy}). " +
                $"Every branch needs its own number series: check branch {branchCode}'s prefix / suffix in HQ > Branches, then retry.");
        }
    }

    private async Task ApplyStatutoryAsync(
        Voucher voucher, SyncStatutoryDetails? s, string source, CancellationToken ct)
    {
        if (s is null || s.IsEmpty)
        {
            // Nothing statutory travelled with this voucher: keep whatever HQ already has.
            return;
        }

        if (!string.IsNullOrWhiteSpace(s.Irn))
        {
            voucher.SetEInvoiceDetails(s.Irn, s.IrnAckNo, s.IrnAckDate, s.IrnQrCode);

            // Local is checked first so a record added earlier in this unit of work, and not saved
            // yet, is found rather than duplicated.
            var existing = _db.EInvoiceRecords.Local.FirstOrDefault(r => r.VoucherId == voucher.Id)
                           ?? await _db.EInvoiceRecords.FirstOrDefaultAsync(r => r.VoucherId == voucher.Id, ct);

            if (existing is null)
            {
                existing = new EInvoiceRecord(_companyId, voucher.Id, $"{{\"source\":\"branch\"}}", alreadyAcknowledged: true);
                _db.EInvoiceRecords.Add(existing);
            }
            else if (existing.Status == EInvoiceRecordStatus.ReadyToFile && !s.IrnCancelled)
            {
                existing.MarkAcknowledged();
            }

            if (s.IrnCancelled && existing.Status != EInvoiceRecordStatus.Cancelled)
            {
                existing.Cancel($"Cancelled at {source}");
            }
        }

        if (!string.IsNullOrWhiteSpace(s.EwbNumber))
        {
            // E-way bills are matched on voucher and EWB number together, so a new EWB number adds
            // another record instead of replacing the old one.
            var existingEwb = _db.EWayBillRecords.Local
                                  .FirstOrDefault(r => r.VoucherId == voucher.Id && r.EwbNumber == s.EwbNumber)
                              ?? await _db.EWayBillRecords.FirstOrDefaultAsync(
                                  r => r.VoucherId == voucher.Id && r.EwbNumber == s.EwbNumber, ct);

            if (existingEwb is null)
            {
                existingEwb = new EWayBillRecord(_companyId, voucher.Id, "{\"source\":\"branch\"}");
                // The voucher date stands in when the branch sent no EWB date.
                existingEwb.MarkAcknowledged(s.EwbNumber, s.EwbDate ?? voucher.VoucherDate, s.EwbValidUpto);
                _db.EWayBillRecords.Add(existingEwb);
            }

            if (s.EwbCancelled && existingEwb.Status != EWayBillRecordStatus.Cancelled)
            {
                existingEwb.Cancel($"Cancelled at {source}");
            }
        }
    }

    private static (List<VoucherLine> ledger, List<VoucherItemLine> item) AddLines(
        Voucher voucher, List<(Guid LedgerId, SyncLedgerLine Line)> ledgerLines,
        List<(Guid ItemId, SyncItemLine Line)> itemLines)
    {
        var ledger = new List<VoucherLine>();
        var item = new List<VoucherItemLine>();

        foreach (var (ledgerId, line) in ledgerLines)
        {
            // Amounts are rounded to 2 places, away from zero, before the balance check. For
            // example, 10.005 becomes 10.01 and -10.005 becomes -10.01.
            ledger.Add(voucher.AddLine(ledgerId, line.Side,
                decimal.Round(line.Amount, 2, MidpointRounding.AwayFromZero), line.Narration));
        }

        foreach (var (itemId, line) in itemLines)
        {
            item.Add(voucher.AddItemLine(itemId, line.Quantity, line.Rate, line.Amount,
                line.Narration, line.IsInward));
        }

        return (ledger, item);
    }

    private static void SetParty(Voucher voucher, Guid? partyLedgerId, SyncPartyDetails? p)
    {
        voucher.SetPartyLedger(partyLedgerId);

        if (p is not null)
        {
            voucher.SetPartyDetails(
                p.BuyerName, p.BuyerAddress, p.BuyerState, p.BuyerGstin, p.ShipToSameAsBuyer,
                p.ConsigneeName, p.ConsigneeAddress, p.ConsigneeState, p.ConsigneeGstin,
                p.BuyerPincode, p.BuyerPhoneNumber, p.ConsigneePincode, p.ConsigneePhoneNumber);
        }
    }

    /// <summary>
    /// Bring a voucher to the status the branch reported, posting it first where the status needs it.
    /// </summary>
    private static void ApplyStatus(Voucher voucher, VoucherStatus branchStatus, VoucherCategory category)
    {
        try
        {
            // PendingApproval, Approved and Rejected call Post with requirePosted true before
            // their own transition. Posted calls it with requirePosted false.
            switch (branchStatus)
            {
                case VoucherStatus.Posted:
                    voucher.Post(requiresApproval: false, category);
                    break;
                case VoucherStatus.PendingApproval:
                    voucher.Post(requiresApproval: true, category);
                    break;
                case VoucherStatus.Approved:
                    voucher.Post(requiresApproval: true, category);
                    voucher.Approve();
                    break;
                case VoucherStatus.Rejected:
                    voucher.Post(requiresApproval: true, category);
                    voucher.Reject("Rejected at branch");
                    break;
                // Cancelled here is reached from the new-voucher path, and only if a branch
                // creates a voucher already cancelled.
                case VoucherStatus.Cancelled:
                    voucher.Cancel("Cancelled at branch");
                    break;
            }
            // Draft needs no action — the voucher is already created in Draft state.
        }
        // Surface the balance rule itself as the sync error.
        catch (UnbalancedVoucherException ex)
        {
            throw new SyncApplyException(ex.Message);
        }
    }
}
