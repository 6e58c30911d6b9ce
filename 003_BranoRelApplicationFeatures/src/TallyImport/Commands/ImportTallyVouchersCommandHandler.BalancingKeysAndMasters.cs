/*
 * Helpers for the Tally voucher import handler. They map voucher type names to categories, fix
 * paisa-level rounding in ledger legs, and derive deterministic idempotency keys by MD5-hashing
 * company and voucher data. They also look up ledgers, stock items and units, creating any that
 * are missing. The get-or-create methods take name-to-Id dictionaries owned by the caller, use
 * them as caches, and write each newly created Id back so later calls in the same import reuse it.
 * Each creation calls SaveChangesAsync straight away, so the new row's Id can be cached and used
 * right away.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.TallyImport.Commands;

public partial class ImportTallyVouchersCommandHandler
    : IRequestHandler<ImportTallyVouchersCommand, TallyVouchersImportResultDto>
{
    /// <summary>Serializes imports <b>per company</b> within the API process.</summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> CompanyImportGates = new();

    /// <summary>
    /// Each longer phrase comes before any shorter keyword it contains ("sales order" before
    /// "sales", "receipt note" before "receipt", "manufacturing journal" before "journal"), so a
    /// scan taking the first matching keyword gets the more specific category.
    /// </summary>
    private static readonly (string keyword, VoucherCategory category)[] CategoryKeywords =
    [
        ("debit note",       VoucherCategory.DebitNote),
        ("credit note",      VoucherCategory.CreditNote),
        ("sales order",      VoucherCategory.SalesOrder),
        ("purchase order",   VoucherCategory.PurchaseOrder),
        ("quotation",        VoucherCategory.Quotation),
        ("delivery note",    VoucherCategory.DeliveryNote),
        ("receipt note",     VoucherCategory.ReceiptNote),
        ("rejection in",     VoucherCategory.RejectionIn),
        ("rejection out",    VoucherCategory.RejectionOut),
        ("manufacturing journal", VoucherCategory.ManufacturingJournal),
        ("mfg journal",      VoucherCategory.ManufacturingJournal),
        ("manufacturing",    VoucherCategory.ManufacturingJournal),
        ("stock journal",    VoucherCategory.StockJournal),
        ("physical stock",   VoucherCategory.PhysicalStock),
        ("pos",              VoucherCategory.PosInvoice),
        ("job work in",      VoucherCategory.JobWorkIn),
        ("job work out",     VoucherCategory.JobWorkOut),
        ("material in",      VoucherCategory.MaterialIn),
        ("material out",     VoucherCategory.MaterialOut),
        ("memorandum",       VoucherCategory.Memorandum),
        ("reversing journal", VoucherCategory.ReversingJournal),
        ("payment",          VoucherCategory.Payment),
        ("receipt",          VoucherCategory.Receipt),
        ("contra",           VoucherCategory.Contra),
        ("sales",            VoucherCategory.Sales),
        ("purchase",         VoucherCategory.Purchase),
        ("journal",          VoucherCategory.Journal),
    ];

    private const decimal SubPaisaTolerance = 0.015m;
    private const decimal RoundOffLineTolerance = 0.05m;
    private const decimal AutoBalanceTolerance = 1.00m;

    /// <summary>
    /// Returns the Id of the first exact match among the listed spellings; whether that lookup
    /// ignores case depends on the dictionary's comparer. Otherwise it takes any name containing
    /// "round off", "rounding" or "rounded off" in any case, preferring the shortest: "Rounding
    /// Diff" (13 chars) wins over "Round Off Account" (17). Returns null when nothing matches.
    /// </summary>
    private static Guid? FindRoundOffLedger(Dictionary<string, Guid> ledgersByName)
    {
        foreach (var name in new[] { "Round Off", "Rounded Off", "Rounding Off", "Round off", "Roundoff" })
        {
            if (ledgersByName.TryGetValue(name, out var id))
                return id;
        }
        return ledgersByName
            .Where(kv => kv.Key.Contains("round off", StringComparison.OrdinalIgnoreCase)
                      || kv.Key.Contains("rounding", StringComparison.OrdinalIgnoreCase)
                      || kv.Key.Contains("rounded off", StringComparison.OrdinalIgnoreCase))
            .OrderBy(kv => kv.Key.Length)
            .Select(kv => (Guid?)kv.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// The returned array is aligned by index with entries; legs with Amount of zero or less keep
    /// 0. Example on one side: 10.005 and 20.005 give sideTotal 30.01 and floors 10.00 and 20.00,
    /// leaving 1 paisa. Both remainders are 0.5, so the tie goes to the larger amount, giving 10.00
    /// and 20.01.
    /// </summary>
    public static decimal[] SnapToPaise(IReadOnlyList<ParsedTallyLedgerEntry> entries)
    {
        // Per balance side, floor each leg to 0.01, then hand the leftover
        // paise so that the side sums to its rounded total.
        var snapped = new decimal[entries.Count];
        foreach (var side in new[] { true, false }) // Dr / Cr pass
        {
            var idxs = Enumerable.Range(0, entries.Count)
                .Where(i => entries[i].IsDebit == side && entries[i].Amount > 0m)
                .ToList();
            if (idxs.Count == 0) continue;

            // Rounding the true side sum (not the sum of rounded legs) fixes the target each side
            // must reach. Floors never exceed the true sum, so the leftover is never negative.
            var sideTotal = Math.Round(idxs.Sum(i => entries[i].Amount), 2, MidpointRounding.AwayFromZero);
            var floorParts = idxs.ToDictionary(i => i, i => Math.Floor(entries[i].Amount * 100m) / 100m);
            var leftoverPaise = (int)Math.Round((sideTotal - floorParts.Values.Sum()) * 100m, MidpointRounding.AwayFromZero);

            foreach (var i in idxs) snapped[i] = floorParts[i];

            // Hand +0.01 to the legs with the largest fractional remainder
            // (ties: largest amount) until the leftover is consumed.
            if (leftoverPaise > 0)
            {
                var ordered = idxs
                    .OrderByDescending(i => (entries[i].Amount * 100m) - Math.Floor(entries[i].Amount * 100m))
                    .ThenByDescending(i => entries[i].Amount)
                    .Take(leftoverPaise);
                foreach (var i in ordered) snapped[i] += 0.01m;
            }
        }
        return snapped;
    }

    /// <summary>
    /// Builds a short log text such as "Dr Cash 100; Cr Sales 100". It covers only the first 12
    /// legs and then adds a count of the rest.
    /// </summary>
    private static string DescribeEntries(ParsedTallyVoucher v) =>
        string.Join("; ", v.LedgerEntries.Take(12)
            .Select(e => $"{(e.IsDebit ? "Dr" : "Cr")} {e.LedgerName} {e.Amount.ToString("0.####", CultureInfo.InvariantCulture)}"))
        + (v.LedgerEntries.Count > 12 ? $"; ...+{v.LedgerEntries.Count - 12} more" : "");

    /// <summary>
    /// Voucher legs sometimes land a paisa or two off Dr/Cr totals because the source XML amounts
    /// don't sum exactly (round-off / item-level rounding).
    ///
    /// Imbalances up to <see cref="AutoBalanceTolerance"/> are absorbed by the Round Off ledger leg
    /// when one is present, otherwise by the largest leg on the short side.
    /// Larger imbalances return false and leave the lines untouched.
    /// </summary>
    private static bool TryBalance(
        List<VoucherLineInput> lines,
        Dictionary<Guid, string>? ledgerNamesById,
        out List<VoucherLineInput> balanced,
        out decimal imbalance)
    {
        // Totals are rounded to 2 places first, so sub-paisa noise alone never counts as an
        // imbalance. The out value is the absolute difference and is set even when the method
        // returns false.
        var debitTotal  = Math.Round(lines.Where(l => l.Side == BalanceType.Debit ).Sum(l => l.Amount), 2, MidpointRounding.AwayFromZero);
        var creditTotal = Math.Round(lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount), 2, MidpointRounding.AwayFromZero);
        imbalance = Math.Abs(debitTotal - creditTotal);

        // Already balanced — nothing to do.
        if (imbalance == 0m)
        {
            balanced = lines;
            return true;
        }

        if (imbalance > AutoBalanceTolerance)
        {
            // Imbalance too large — don't guess.
            balanced = lines;
            return false;
        }

        // Determine which direction we need to push the imbalance.
        var neededSide = debitTotal < creditTotal ? BalanceType.Debit : BalanceType.Credit;

        // Changes go to a copy; on success the caller gets the copy, and the passed-in list is
        // left alone.
        var updated = new List<VoucherLineInput>(lines);

        // 1. Round Off ledger leg — always preferred when present.
        int roundOffIdx = -1;
        // The first line whose ledger name contains "Round" or "Rnd Off" (any case) is taken as
        // the round-off leg. Lines whose ledger Id is missing from the map are ignored.
        if (ledgerNamesById != null)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (ledgerNamesById.TryGetValue(lines[i].LedgerId, out var nm)
                    && (nm.Contains("Round", StringComparison.OrdinalIgnoreCase)
                       || nm.Contains("Rounding", StringComparison.OrdinalIgnoreCase)
                       || nm.Contains("Rnd Off", StringComparison.OrdinalIgnoreCase)))
                {
                    roundOffIdx = i;
                    break;
                }
            }
        }

        if (roundOffIdx >= 0)
        {
            var ro = updated[roundOffIdx];
            // On the needed side the round-off leg simply grows by the imbalance.
            if (ro.Side == neededSide)
            {
                updated[roundOffIdx] = ro with { Amount = Math.Round(ro.Amount + imbalance, 2, MidpointRounding.AwayFromZero) };
            }
            else
            {
                // On the other side, shrinking the leg also closes the gap. If the leg exactly
                // equals the imbalance it is removed, so no zero-amount line remains.
                if (ro.Amount >= imbalance)
                {
                    var reduced = Math.Round(ro.Amount - imbalance, 2, MidpointRounding.AwayFromZero);
                    if (reduced > 0) updated[roundOffIdx] = ro with { Amount = reduced };
                    else             updated.RemoveAt(roundOffIdx);
                }
                else
                {
                    // If the leg is smaller than the gap, it is moved to the needed side with the
                    // difference. With Dr 100.00, Cr 99.97 and a debit round-off of 0.02, the leg
                    // becomes Credit 0.01, and both sides end at 99.98.
                    updated[roundOffIdx] = ro with
                    {
                        Side   = neededSide,
                        Amount = Math.Round(imbalance - ro.Amount, 2, MidpointRounding.AwayFromZero),
                    };
                }
            }
            balanced = updated;
            return true;
        }

        // 2. No Round Off ledger — pad the largest leg on the imbalance side.
        int target = -1;
        // Strict ">" means the first of several equal largest legs is padded. When the needed side
        // has no legs at all, the method fails and returns the original list.
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Side != neededSide) continue;
            if (target < 0 || lines[i].Amount > lines[target].Amount) target = i;
        }
        if (target < 0) { balanced = lines; return false; }
        var t = updated[target];
        updated[target] = t with { Amount = Math.Round(t.Amount + imbalance, 2, MidpointRounding.AwayFromZero) };
        balanced = updated;
        return true;
    }

    /// <summary>
    /// Stable idempotency key for Tally voucher import: primary uses Tally GUID
    /// (same voucher re-imported with a different XML layout won't duplicate);
    /// legacy fallback is kept for vouchers without GUID.
    /// </summary>
    public static Guid IdempotencyKeyForTallyGuid(Guid companyId, string tallyGuid)
    {
        // Key text is companyId, "tallyguid" and the trimmed GUID, joined by '|'. Trimming makes
        // the same GUID with stray spaces map to one key.
        var s = string.Join('|', companyId, "tallyguid", tallyGuid.Trim());
        // MD5 gives exactly the 16 bytes the Guid constructor needs, so equal input text always
        // yields the same Guid.
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(s)));
    }

    /// <summary>
    /// Vouchers with a non-blank Tally GUID are keyed on it alone. Otherwise the key comes from the
    /// voucher's header fields and amounts.
    /// </summary>
    private static Guid BuildIdempotencyKey(Guid companyId, ParsedTallyVoucher v)
    {
        if (!string.IsNullOrWhiteSpace(v.TallyGuid))
            return IdempotencyKeyForTallyGuid(companyId, v.TallyGuid);
        return BuildLegacyIdempotencyKey(companyId, v);
    }

    private static Guid BuildLegacyIdempotencyKey(Guid companyId, ParsedTallyVoucher v)
    {
        // Type name and party are lowercased, but the voucher number is used as given. The date
        // uses the round-trip "O" format. The amount is the larger of the summed ledger and summed
        // inventory amounts, taken regardless of Dr/Cr side. Any change to these parts changes the
        // key.
        var s = string.Join('|',
            companyId,
            v.VoucherTypeName.ToLowerInvariant(),
            v.VoucherNumber ?? "",
            v.VoucherDate.ToString("O"),
            v.PartyLedgerName?.ToLowerInvariant() ?? "",
            Math.Max(
                v.LedgerEntries.Sum(e => e.Amount),
                v.InventoryEntries.Sum(e => e.Amount)).ToString("0.00"));
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(s)));
    }

    private async Task<Guid> GetOrCreateSystemInventoryLedgerAsync(
        Guid companyId,
        string ledgerName,
        Dictionary<string, Guid> ledgersByName,
        CancellationToken ct)
    {
        // A cache hit returns at once without touching the database.
        if (ledgersByName.TryGetValue(ledgerName, out var existingId)) return existingId;
        Guid inventoryGroupId;
        // Matches any one of four group names in the company. If none exists, it falls back to the
        // company's first group; FirstAsync throws when the company has no groups at all.
        var group = await _db.AccountGroups.FirstOrDefaultAsync(
            g => g.CompanyId == companyId && (g.Name == "Direct Expenses" || g.Name == "Direct Expense" || g.Name == "Stock-in-Hand" || g.Name == "Current Assets"), ct);
            
        if (group != null)
        {
            inventoryGroupId = group.Id;
        }
        else
        {
            inventoryGroupId = await _db.AccountGroups.Where(g => g.CompanyId == companyId).Select(g => g.Id).FirstAsync(ct);
        }
        // The new ledger opens with a zero Debit balance. It is saved at once so its generated Id
        // can be cached for later vouchers in this import.
        var ledger = new Ledger(companyId, ledgerName, inventoryGroupId, 0m, BalanceType.Debit);
        _db.Ledgers.Add(ledger);
        await _db.SaveChangesAsync(ct);
        ledgersByName[ledgerName] = ledger.Id;
        return ledger.Id;
    }

    private async Task<Guid> GetOrCreateLedgerAsync(
        Guid companyId,
        string ledgerName,
        string groupName,
        Dictionary<string, Guid> ledgersByName,
        CancellationToken ct)
    {
        if (ledgersByName.TryGetValue(ledgerName, out var existingId)) return existingId;

        Guid groupId;
        // The group is found in three steps: an exact name ignoring case, then any group whose
        // name contains "direct", then any group of the company. The last step throws if the
        // company has none.
        var group = await _db.AccountGroups.FirstOrDefaultAsync(
            g => g.CompanyId == companyId
                 && g.Name.ToLower() == groupName.ToLower(), ct);
        group ??= await _db.AccountGroups.FirstOrDefaultAsync(
            g => g.CompanyId == companyId
                 && g.Name.ToLower().Contains("direct"), ct);
        if (group != null)
        {
            groupId = group.Id;
        }
        else
        {
            groupId = await _db.AccountGroups
                .Where(g => g.CompanyId == companyId)
                .Select(g => g.Id)
                .FirstAsync(ct);
        }

        var ledger = new Ledger(companyId, ledgerName, groupId, 0m, BalanceType.Debit);
        _db.Ledgers.Add(ledger);
        await _db.SaveChangesAsync(ct);
        ledgersByName[ledgerName] = ledger.Id;
        return ledger.Id;
    }

    private async Task<Guid> GetOrCreateStockItemAsync(
        Guid companyId,
        string itemName,
        Dictionary<string, Guid> itemsByName,
        Dictionary<string, Guid> unitsBySymbol,
        Dictionary<string, Guid> stockGroupsByName,
        CancellationToken ct)
    {
        // The cache is checked first, then the database, ignoring case. A database hit is cached
        // under the name as passed in.
        if (itemsByName.TryGetValue(itemName, out var existingId)) return existingId;

        // Check database once more
        var dbItem = await _db.StockItems.FirstOrDefaultAsync(
            s => s.CompanyId == companyId && s.Name.ToLower() == itemName.ToLower(), ct);
        if (dbItem != null)
        {
            itemsByName[itemName] = dbItem.Id;
            return dbItem.Id;
        }

        // Default unit
        Guid unitId;
        // The TryGetValue calls are chained, so unitId keeps the first symbol found among "Nos",
        // "PCS" and "Units".
        if (!unitsBySymbol.TryGetValue("Nos", out unitId) &&
            !unitsBySymbol.TryGetValue("PCS", out unitId) &&
            !unitsBySymbol.TryGetValue("Units", out unitId))
        {
            // With no known symbol it takes any unit of the company. Only when the company has
            // none is a "Nos" unit created, saved and cached.
            var anyUnit = await _db.Units.FirstOrDefaultAsync(u => u.CompanyId == companyId, ct);
            if (anyUnit != null)
            {
                unitId = anyUnit.Id;
            }
            else
            {
                var unit = new UnitOfMeasure(companyId, "Nos", "Numbers", 0);
                _db.Units.Add(unit);
                await _db.SaveChangesAsync(ct);
                unitId = unit.Id;
                unitsBySymbol["Nos"] = unitId;
            }
        }

        // Default stock group
        Guid? stockGroupId = null;
        // When neither "Primary" nor "General" is cached, any stock group of the company is used.
        // If the company has none, the item is created with no group.
        if (stockGroupsByName.TryGetValue("Primary", out var pid) ||
            stockGroupsByName.TryGetValue("General", out pid))
        {
            stockGroupId = pid;
        }
        else
        {
            var anyGroup = await _db.StockItemGroups.FirstOrDefaultAsync(g => g.CompanyId == companyId, ct);
            stockGroupId = anyGroup?.Id;
        }

        // The stored name is trimmed, but the cache key below is the untrimmed itemName, so later
        // lookups must pass the same text.
        var newItem = new StockItem(
            companyId,
            itemName.Trim(),
            unitId,
            0,
            0,
            0,
            0,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            stockGroupId,
            false);

        _db.StockItems.Add(newItem);
        await _db.SaveChangesAsync(ct);

        itemsByName[itemName] = newItem.Id;
        return newItem.Id;
    }

    /// <summary>
    /// Gives a one-line label for errors, such as "'Sales' 42 dated 2024-01-31", with "(no number)"
    /// when the number is missing.
    /// </summary>
    private static string DescribeVoucher(ParsedTallyVoucher v) =>
        $"'{v.VoucherTypeName}' {v.VoucherNumber ?? "(no number)"} dated {v.VoucherDate:yyyy-MM-dd}";

    /// <summary>
    /// Sum of debit and credit amounts for <paramref name="lines"/>, keyed by (ledger, posting side).
    /// </summary>
    internal static Dictionary<(Guid ledgerId, bool isDebit), (decimal dr, decimal cr)> AccumulateLedgerTotals<T>(
        System.Collections.Generic.IEnumerable<T> lines,
        Func<T, (Guid ledgerId, bool isDebit, decimal dr, decimal cr)> map)
    {
        // Lines sharing the same ledger and posting side are folded into one entry holding
        // separate dr and cr sums. Two debit lines of 10 and 5 on one ledger give (15, 0) under
        // (ledger, true).
        return lines
            .Select(map)
            .GroupBy(x => (x.ledgerId, x.isDebit))
            .ToDictionary(
                g => g.Key,
                g => (g.Sum(x => x.dr), g.Sum(x => x.cr)));
    }

    /// <summary>
    /// Null, empty or all-whitespace input gives null. Otherwise the text is trimmed and every
    /// whitespace run becomes one space: "  INV  12\t/A " becomes "INV 12 /A".
    /// </summary>
    internal static string? NormalizeTallyBillReference(string? t)
    {
        if (string.IsNullOrWhiteSpace(t)) return null;
        return Regex.Replace(t.Trim(), @"\s+", " ");
    }
}
