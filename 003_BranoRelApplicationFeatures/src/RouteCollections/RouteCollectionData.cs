/*
 * Supports route collections by converting stored collection lines between JSON and DTOs, listing
 * the company's cash and bank ledgers as receipt targets, and gathering each customer ledger's
 * open debit bills and credit advance as of a date. ToDto reuses Lines to expand a collection's
 * stored line JSON. Both queries filter by company id and read without change tracking.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RouteCollections;

public record CashLedgerOptionDto(Guid Id, string Name, bool IsBank);

/// <summary>Shared mapping + tenant queries for the route collection feature.</summary>
internal static class RouteCollectionData
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, and Lines and
    /// ToJson share this instance so stored JSON round-trips.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static List<RouteCollectionLineDto> Lines(string? json)
    {
        // Null, blank or malformed JSON yields an empty list instead of throwing, so a damaged row
        // still maps to a DTO.
        if (string.IsNullOrWhiteSpace(json)) return new();
        try { return JsonSerializer.Deserialize<List<RouteCollectionLineDto>>(json, Json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    public static string ToJson(IEnumerable<RouteCollectionLineDto> lines) => JsonSerializer.Serialize(lines, Json);

    /// <summary>Bank/Cash receipt targets: groups under a "Cash"/"Bank" root (transitive ancestor walk), then ledgers in those groups.</summary>
    public static async Task<List<CashLedgerOptionDto>> CashLedgersAsync(IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // All of the company's groups are loaded into memory keyed by id, so KindOf can walk
        // parents without further queries.
        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToDictionaryAsync(g => g.Id, ct);

        // kind per group: walk up parents (≤32) until a "cash in hand"/"bank accounts" root name matches.
        string? KindOf(Guid id)
        {
            Guid? cur = id;
            // The group itself is checked first, then each parent; the nearest matching name wins.
            // The loop stops after 32 levels, or when a parent id is absent from the dictionary.
            // Example: "Bank-Accounts " becomes "bank accounts" and gives "bank".
            for (int guard = 0; cur.HasValue && groups.TryGetValue(cur.Value, out var g) && guard < 32; guard++)
            {
                var n = g.Name.Trim().ToLowerInvariant().Replace("-", " ");
                if (n is "cash in hand" or "cash in hands") return "cash";
                if (n is "bank accounts" or "bank account") return "bank";
                cur = g.ParentGroupId;
            }
            return null;
        }
        // Groups with no matching ancestor are dropped, so only ledgers under cash or bank groups
        // are fetched.
        var kinds = groups.Keys.Select(id => (Id: id, Kind: KindOf(id))).Where(x => x.Kind is not null).ToDictionary(x => x.Id, x => x.Kind!);
        var ids = kinds.Keys.ToList();

        var ledgers = await db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId && ids.Contains(l.AccountGroupId))
            .Select(l => new { l.Id, l.Name, l.AccountGroupId })
            .ToListAsync(ct);

        // Cash ledgers come before bank ones because false sorts first, then a ledger named "Cash"
        // in any case, then the rest by name ignoring case.
        return ledgers
            .Select(l => new CashLedgerOptionDto(l.Id, l.Name, kinds[l.AccountGroupId] == "bank"))
            .OrderBy(l => l.IsBank).ThenBy(l => string.Equals(l.Name, "Cash", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Per-ledger FIFO-style open bills + unreferenced advance for a route date.</summary>
    public static async Task<Dictionary<Guid, (List<RouteCollectionRules.OpenBill> Bills, decimal Advance)>> OpenBillsAsync(
        IApplicationDbContext db, Guid companyId, DateOnly date, IReadOnlyCollection<Guid> ledgerIds, CancellationToken ct)
    {
        // Duplicate ids collapse into one entry, and every requested ledger gets an entry even
        // with no lines; empty input returns before the calculator runs.
        var result = ledgerIds.Distinct().ToDictionary(id => id, _ => (new List<RouteCollectionRules.OpenBill>(), 0m));
        if (result.Count == 0) return result;

        var lines = await BillOutstandingCalculator.ComputeAsync(
            db, companyId, date, result.Keys.ToList(), result.Keys.ToList(),
            ct, UnreferencedSettlementMethod.Fifo, null);

        foreach (var line in lines)
        {
            if (!result.TryGetValue(line.LedgerId, out var agg)) continue;
            if (line.PendingBalanceType == BalanceType.Debit && line.PendingAmount > 0m)
            {
                // Calculator fallback balances, advance references and the unreferenced on-account
                // row are flagged so they stay apart from real invoices.
                bool fallback = line.IsFallbackBalance
                    || line.RefType == BillRefType.Advance
                    || string.Equals(line.BillReference, "On Account (unreferenced)", StringComparison.OrdinalIgnoreCase);
                agg.Item1.Add(new RouteCollectionRules.OpenBill(
                    line.BillReference, line.InvoiceNumber, line.BillDate,
                    Math.Round(line.PendingAmount, 2, MidpointRounding.AwayFromZero),
                    fallback,
                    Math.Round(line.OriginalAmount, 2, MidpointRounding.AwayFromZero),
                    line.DueDate));
            }
            else if (line.PendingBalanceType == BalanceType.Credit && line.PendingAmount > 0m)
            {
                // Each credit amount is rounded before summing, so 10.005 and 5.004 add up to
                // 10.01 + 5.00 = 15.01.
                agg.Item2 += Math.Round(line.PendingAmount, 2, MidpointRounding.AwayFromZero);
            }
            // agg is a tuple copy, so the summed advance must be written back; bills were already
            // added through the shared list reference.
            result[line.LedgerId] = agg;
        }
        return result;
    }

    public static RouteCollectionDto ToDto(RouteCollection c, string? cashLedgerName) => new(
        c.Id, c.Number, c.CollectionDate, c.Status.ToString(),
        c.RouteId, c.RouteName, c.LoadSheetId, c.LoadSheetNumber,
        c.CollectorName, c.CollectorPhone, c.Remarks,
        c.CashLedgerId, cashLedgerName, c.ReceiptVoucherId, c.ReceiptVoucherNumber,
        c.CustomerCount, c.TotalAmount, Lines(c.LinesJson),
        c.HandedOverAtUtc, c.HandedOverTo, c.HandedOverAmount, c.HandOverNote,
        c.CancelReason, c.CreatedAtUtc);
}
