/*
 * Brings earlier imported Tally vouchers up to date and supplies the import's helper routines.
 * ApplyOneAlterationAsync rewrites one stored voucher in its own transaction: its type and number,
 * its details, and optionally all its lines. HealToLedgerBaseAsync cancels inventory-only vouchers
 * made by the import user and strips stock lines from the others, reporting counts through the
 * shared warnings list. The counter sync and voucher-type resolution share the name-to-type
 * dictionary, which the resolver extends as it creates types. Methods clear the shared DbContext's
 * change tracker between units of work so that a failed or earlier unit's pending changes are not
 * saved with a later one.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BranoRel.Application.Common;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class ImportTallyVouchersCommandHandler
    : IRequestHandler<ImportTallyVouchersCommand, TallyVouchersImportResultDto>
{
    /// <summary>
    /// Applies one alteration to an already imported voucher inside its own transaction.
    /// Returns false when the voucher (or the requested new voucher type) is missing,
    /// or when the voucher has been cancelled.
    /// </summary>
    private async Task<bool> ApplyOneAlterationAsync(
        Guid companyId,
        TallyAlteration a,
        IReadOnlyDictionary<string, Guid> ledgersByName,
        CancellationToken ct)
    {
        // Detaches entities left by earlier work, so the SaveChangesAsync below saves only this
        // alteration's changes.
        _db.ChangeTracker.Clear();
        // With await using, a transaction that is never committed is disposed, and so rolled back,
        // on an early false return or an exception.
        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        var voucher = await _db.Vouchers
            .Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == a.VoucherId && v.CompanyId == companyId, ct);
        // A cancelled voucher is never altered; the caller only sees false.
        if (voucher is null || voucher.Status == VoucherStatus.Cancelled)
        {
            return false;
        }

        var effectiveType = voucher.VoucherType;
        var typeChanged = false;
        // The type changes only when a different type id is given; the same id as now leaves the
        // type and number alone.
        if (a.NewTypeId.HasValue && a.NewTypeId.Value != voucher.VoucherTypeId)
        {
            var newType = await _db.VoucherTypes
                .FirstOrDefaultAsync(t => t.Id == a.NewTypeId.Value && t.CompanyId == companyId, ct);
            if (newType is null)
            {
                return false;
            }

            // Without a new number, or with a locked one, the voucher keeps its current number.
            var keepNumber = string.IsNullOrWhiteSpace(a.NewNumber)
                || await VoucherEditLock.IsNumberLockedAsync(_db, voucher, ct);
            // Example: with NewNumber "12" and an unlocked number the voucher is renumbered to
            // "12"; with a blank NewNumber it keeps its current number under the new type.
            voucher.ChangeType(newType.Id, keepNumber ? voucher.VoucherNumber : a.NewNumber);
            effectiveType = newType;
            typeChanged = true;
        }

        // The date, narration and reference are always applied, whereas the party ledger below
        // changes only when a value is supplied.
        voucher.UpdateDetails(a.Date, a.Narration, a.Reference);
        if (a.PartyLedgerId.HasValue)
        {
            voucher.SetPartyLedger(a.PartyLedgerId);
        }

        // A null line list keeps the stored lines; any non-null list, even an empty one, replaces
        // all ledger and item lines.
        if (a.Lines != null)
        {
            var oldLineIds = await _db.VoucherLines
                .Where(l => l.VoucherId == voucher.Id)
                .Select(l => l.Id)
                .ToListAsync(ct);
            if (oldLineIds.Count > 0)
            {
                // Bill allocations point at lines by VoucherLineId, so they are deleted before the
                // lines. ExecuteDeleteAsync runs straight against the database, bypassing the
                // tracker, but still inside this transaction.
                await _db.BillAllocations
                    .Where(b => oldLineIds.Contains(b.VoucherLineId))
                    .ExecuteDeleteAsync(ct);
                await _db.VoucherLines
                    .Where(l => l.VoucherId == voucher.Id)
                    .ExecuteDeleteAsync(ct);
            }
            await _db.VoucherItemLines
                .Where(i => i.VoucherId == voucher.Id)
                .ExecuteDeleteAsync(ct);

            // The new lines are built on the voucher entity, and the AddRange calls below mark
            // them and their allocations for insert.
            AddVoucherLines(voucher, a.Lines, a.Source, ledgersByName);
            if (a.ItemLines is { Count: > 0 })
            {
                foreach (var item in a.ItemLines)
                {
                    voucher.AddItemLine(item.StockItemId, item.Quantity, item.Rate, item.Amount, item.Narration, item.IsInward);
                }
            }

            _db.VoucherLines.AddRange(voucher.Lines);
            _db.VoucherItemLines.AddRange(voucher.ItemLines);
            _db.BillAllocations.AddRange(voucher.Lines.SelectMany(l => l.BillAllocations));
            // The balance is checked against the category of the type in force after any type
            // change.
            voucher.RevalidateBalance(effectiveType.Category);
        }
        else if (typeChanged)
        {
            // Loads the existing lines into the tracked voucher so its balance can be rechecked.
            await _db.VoucherLines
                .Where(l => l.VoucherId == voucher.Id)
                .ToListAsync(ct);
            // A voucher with no stored lines has nothing to rebalance.
            if (voucher.Lines.Count > 0)
            {
                voucher.RevalidateBalance(effectiveType.Category);
            }
        }

        // Only drafts are posted; the approval flag comes from the effective type, not the
        // original one.
        if (a.Post && voucher.Status == VoucherStatus.Draft)
        {
            voucher.Post(effectiveType.IsApprovalRequired, effectiveType.Category);
        }

        // The inserts and the earlier bulk deletes commit together, or not at all.
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return true;
    }

    private async Task<(int Converted, int Cancelled)> HealToLedgerBaseAsync(
        Guid companyId, DateOnly from, DateOnly to, List<string> warnings, CancellationToken ct)
    {
        // Only vouchers created by the import system user, dated within from..to inclusive, are
        // touched.
        var importerId = SystemUsers.TallyImportUserId;
        var converted = 0;
        var cancelled = 0;
        var failed = 0;
        try
        {
            _db.ChangeTracker.Clear();

            // These are the categories that carry no accounting; vouchers of such types are
            // cancelled, not converted.
            var inventoryCategories = TallyLedgerBase.InventoryOnlyCategories;
            var inventoryTypeIds = await _db.VoucherTypes.AsNoTracking()
                .Where(vt => vt.CompanyId == companyId
                    && inventoryCategories.Contains(vt.Category))
                .Select(vt => vt.Id)
                .ToListAsync(ct);

            // When the company has no inventory-only types, the cancel pass is skipped and only
            // the stock-line clean-up runs.
            if (inventoryTypeIds.Count > 0)
            {
                // One voucher that cannot be saved must not abandon the whole batch:
                // when a batch fails, each of its vouchers is retried on its own.
                var importedIds = await _db.Vouchers.AsNoTracking()
                    .Where(v => v.CompanyId == companyId && v.CreatedByUserId == importerId
                        && v.VoucherDate >= from && v.VoucherDate <= to
                        && v.Status != VoucherStatus.Cancelled
                        && inventoryTypeIds.Contains(v.VoucherTypeId))
                    .Select(v => v.Id)
                    .ToListAsync(ct);

                // Vouchers are loaded and cancelled in batches of ids collected up front.
                foreach (var batch in importedIds.Chunk(MaxBillReferenceLength))
                {
                    var vouchers = await _db.Vouchers
                        .Where(v => v.CompanyId == companyId && batch.Contains(v.Id))
                        .ToListAsync(ct);

                    // A voucher cancelled since the ids were read is not cancelled again.
                    foreach (var voucher in vouchers.Where(v => v.Status != VoucherStatus.Cancelled))
                    {
                        voucher.Cancel("Ledger-Base Only: inventory-only voucher");
                    }

                    try
                    {
                        await _db.SaveChangesAsync(ct);
                        // Counts every cancelled voucher in the loaded batch after a successful
                        // save.
                        cancelled += vouchers.Count(v => v.Status == VoucherStatus.Cancelled);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _logger.LogWarning(ex, "Cancelling a batch of inventory-only vouchers failed - retrying one by one");
                        // Discards the batch's pending cancellations so the per-voucher retry
                        // starts from fresh database state.
                        _db.ChangeTracker.Clear();
                        foreach (var id in batch)
                        {
                            try
                            {
                                var voucher = await _db.Vouchers
                                    .FirstOrDefaultAsync(v => v.Id == id && v.CompanyId == companyId, ct);
                                // Missing or already-cancelled vouchers are skipped without
                                // counting as cancelled or failed.
                                if (voucher is null || voucher.Status == VoucherStatus.Cancelled)
                                {
                                    continue;
                                }
                                voucher.Cancel("Ledger-Base Only: inventory-only voucher");
                                await _db.SaveChangesAsync(ct);
                                cancelled++;
                            }
                            catch (Exception ex2) when (ex2 is not OperationCanceledException)
                            {
                                _logger.LogWarning(ex2, "Voucher {VoucherId} could not be cancelled", id);
                                // Failed vouchers stay uncancelled and are found again by a later
                                // import, since the query above excludes only cancelled ones.
                                failed++;
                            }
                            // Clears after each voucher so a failed voucher's pending change is
                            // not carried into the next SaveChangesAsync.
                            _db.ChangeTracker.Clear();
                        }
                    }

                    _db.ChangeTracker.Clear();
                }
            }

            // ---- earlier-run clean-up ----
            // Vouchers imported earlier by this importer may still carry their stock lines.
            // Strip them so only the ledger lines remain.
            var importedVouchers = _db.Vouchers
                .Where(v => v.CompanyId == companyId && v.CreatedByUserId == importerId
                    && v.VoucherDate >= from && v.VoucherDate <= to
                    && v.Status != VoucherStatus.Cancelled);
            // Joining item lines to the importer's vouchers yields each voucher id that still has
            // stock lines, once per voucher.
            var importedVoucherIds = await _db.VoucherItemLines.AsNoTracking()
                .Join(importedVouchers, il => il.VoucherId, v => v.Id, (il, v) => v.Id)
                .Distinct()
                .ToListAsync(ct);

            // Deletes in chunks of 500 ids; converted counts vouchers, not deleted item lines.
            foreach (var chunk in importedVoucherIds.Chunk(500))
            {
                await _db.VoucherItemLines
                    .Where(il => chunk.Contains(il.VoucherId))
                    .ExecuteDeleteAsync(ct);
                converted += chunk.Length;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any non-cancellation failure ends the clean-up with a warning; counts gathered
            // before it are still reported below.
            _logger.LogWarning(ex, "Ledger-Base Only clean-up of earlier imported vouchers ({From}..{To}) failed", from, to);
            warnings.Add(
                "Ledger-Base Only: the clean-up of vouchers imported earlier with stock lines could not be completed (" +
                ex.GetBaseException().Message + ") - it is tried again on the next import.");
        }
        finally
        {
            // Leaves the shared context empty even when an exception escapes.
            _db.ChangeTracker.Clear();
        }

        if (converted > 0)
        {
            warnings.Add(
                $"Ledger-Base Only: {converted} voucher(s) imported earlier with stock lines were converted - " +
                $"their stock lines were removed, all ledger lines are kept.");
        }
        if (cancelled > 0)
        {
            warnings.Add(
                $"Ledger-Base Only: {cancelled} inventory-only voucher(s) imported earlier " +
                $"(stock movements / orders without accounting) were cancelled.");
        }
        if (failed > 0)
        {
            warnings.Add(
                $"Ledger-Base Only: {failed} earlier inventory-only voucher(s) could not be cancelled - " +
                $"they are tried again on the next import.");
        }

        // The failed count is reported only as a warning and is not returned.
        return (converted, cancelled);
    }

    /// <summary>
    /// Cuts a text to at most <paramref name="max"/> characters without splitting a
    /// surrogate pair, trimming trailing whitespace after the cut.
    /// </summary>
    internal static string FitText(string value, int max, out bool truncated)
    {
        // value must not be null. Example: "abc" with max 5 is returned unchanged with truncated
        // false.
        if (value.Length <= max)
        {
            truncated = false;
            return value;
        }

        truncated = true;
        var length = max;
        // Example: if the character at max - 1 is a high surrogate, the cut moves back one so the
        // pair is dropped whole; "ab  cd" with max 4 gives "ab" after trimming. A max of 0 gives
        // an empty string.
        if (length > 0 && char.IsHighSurrogate(value[length - 1]))
        {
            length--;
        }
        return value.Substring(0, length).TrimEnd();
    }

    private static (BillRefType Type, string Reference) ClassifyBillAllocation(ParsedTallyBillAllocation ba)
    {
        // Maps Tally's bill-wise reference type onto ours. "Agst Ref" names an
        // existing bill; "Advance" names an advance.
        // "On Account", or a missing reference, is On Account.
        var reference = FitText(ba.BillReference?.Trim() ?? string.Empty, MaxBillReferenceLength, out var _);
        var refType = ba.RefType ?? string.Empty;
        // The order of the tests matters: an empty reference is always On Account with the text
        // "On Account", even when the type says "Agst Ref".
        if (reference.Length == 0 || refType.Contains("On Acc", StringComparison.OrdinalIgnoreCase))
        {
            return (BillRefType.OnAccount, reference.Length == 0 ? "On Account" : reference);
        }

        if (refType.Contains("Agst", StringComparison.OrdinalIgnoreCase))
        {
            return (BillRefType.AgainstReference, reference);
        }

        if (refType.Contains("Adv", StringComparison.OrdinalIgnoreCase))
        {
            return (BillRefType.Advance, reference);
        }

        // "New Ref" / "New Reference" (and anything unrecognized) - the bill itself.
        return (BillRefType.NewReference, reference);
    }

    /// <summary>Clip the warning list to 500 entries.</summary>
    private static List<string> CapWarnings(List<string> warnings)
    {
        const int Cap = 500;
        // Lists at or below the cap are returned as the same instance.
        if (warnings.Count <= Cap)
        {
            return warnings;
        }

        var capped = warnings.Take(Cap).ToList();
        // Example: 503 warnings give 500 plus this note saying 3 more, so the result holds 501
        // entries.
        capped.Add($"...and {warnings.Count - Cap} more warning(s) not shown.");
        return capped;
    }

    private async Task SyncVoucherNumberingCountersAsync(
        Guid companyId,
        Dictionary<string, VoucherType> voucherTypesByName,
        CancellationToken ct)
    {
        var today = BusinessClock.Today;
        var currentFyStart = FinancialYearHelper.GetCurrentFinancialYearStart(today);
        var changed = false;
        // Distinct skips a type reached through more than one name in the dictionary.
        foreach (var voucherType in voucherTypesByName.Values.Distinct())
        {
            if (voucherType.NumberingMethod != VoucherNumberingMethod.Automatic)
            {
                continue;
            }

            var numbersQuery = _db.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId && v.VoucherTypeId == voucherType.Id);
            if (voucherType.ResetNumberingEachFinancialYear)
            {
                // With yearly reset, only numbers from the current financial year count toward the
                // counter.
                numbersQuery = numbersQuery.Where(v => v.VoucherDate >= currentFyStart);
            }

            var numbers = await numbersQuery.Select(v => v.VoucherNumber).ToListAsync(ct);
            if (numbers.Count == 0)
            {
                continue;
            }

            var prefix = voucherType.Prefix ?? string.Empty;
            var suffix = voucherType.Suffix ?? string.Empty;
            var highest = 0;
            foreach (var number in numbers)
            {
                var core = number ?? string.Empty;
                // Guard against an empty prefix/suffix (StartsWith("", _) is always true).
                if (prefix.Length > 0 && core.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // Example: prefix "S/", suffix "/A" and number "S/17/A" leave "17"; numbers
                    // that do not parse after stripping are ignored.
                    core = core[prefix.Length..];
                }
                if (suffix.Length > 0 && core.EndsWith(suffix, StringComparison.Ordinal))
                {
                    core = core[..^suffix.Length];
                }

                if (int.TryParse(core, out var parsed) && parsed > highest)
                {
                    highest = parsed;
                }
            }

            // The counter is only ever raised, never lowered, so later automatic numbers will not
            // repeat an imported one.
            if (highest > 0 && highest > voucherType.CurrentNumber)
            {
                voucherType.AdvanceCurrentNumberTo(highest);
                changed = true;
            }
        }

        if (changed)
        {
            await _db.SaveChangesAsync(ct);
        }
    }

    private async Task<(VoucherType Type, bool WasCreated)> ResolveOrCreateVoucherTypeAsync(
        Guid companyId,
        string typeName,
        Dictionary<string, VoucherType> voucherTypesByName,
        CancellationToken ct)
    {
        // The lookup uses whatever key comparer the caller's dictionary was built with.
        if (voucherTypesByName.TryGetValue(typeName, out var existing))
        {
            return (existing, false);
        }

        var inferredCategory = InferCategory(typeName);
        // New types get automatic numbering from 1, reset each financial year, with no prefix,
        // suffix or fixed width.
        var created = new VoucherType(companyId, typeName, inferredCategory, false, false);
        created.ConfigureNumbering(
            VoucherNumberingMethod.Automatic, prefix: null, suffix: null,
            resetEachFinancialYear: true, startingNumber: 1,
            numberWidth: 0);
        _db.VoucherTypes.Add(created);

        // Saved immediately rather than relying on the main SaveChangesAsync call, so
        // any voucher in this same batch that references this type resolves the new
        // record rather than attempting to insert a duplicate one.
        await _db.SaveChangesAsync(ct);
        // The cache is updated only after a successful save, so a failed insert leaves no entry
        // for an unsaved type.
        voucherTypesByName[typeName] = created;
        return (created, true);
    }

    private static VoucherCategory InferCategory(string typeName)
    {
        var lower = typeName.ToLowerInvariant();
        // The first matching keyword in CategoryKeywords order wins; matching is ordinal on the
        // lower-cased name, so only lower-case keywords can match.
        foreach (var (keyword, category) in CategoryKeywords)
        {
            if (lower.Contains(keyword))
            {
                return category;
            }
        }

        // Names with no known keyword become Journal types.
        return VoucherCategory.Journal;
    }

    /// <summary>
    /// Tally's round-off ledger, matched by name rather than by account group.
    /// </summary>
    private static bool IsRoundOffName(string name) =>
        name.Contains("round", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("rnd off", StringComparison.OrdinalIgnoreCase);
}
