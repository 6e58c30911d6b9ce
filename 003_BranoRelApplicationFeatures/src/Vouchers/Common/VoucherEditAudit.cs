using System.Globalization;
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Common;

/// <summary>
/// Who-changed-what for a voucher that still exists and was changed — the
/// (reason, old value, new value, user) trail for edits. Shared by the
/// voucher update handlers so a voucher TYPE's engine can never be a blind
/// spot.
///
/// Two halves, kept apart on purpose:
///  • <see cref="CaptureAsync"/> reads the CURRENT state — only called by a handler
///    that has already proven the voucher exists, so an unconfirmed duplicate
///    can never be recorded as if it had been edited;
///  • <see cref="Flatten"/> / <see cref="Diff"/> are PURE, so "only the fields
///    that actually changed are logged" is a unit-testable fact rather than
///    something eyeballed through a writer.
/// </summary>
public static class VoucherEditAudit
{
    public const string Action = "Edited";
    public const string Entity = "Voucher";

    /// <summary>The voucher as currently stored: the 'before side of an edit'.</summary>
    public static async Task<Snapshot> CaptureAsync(IApplicationDbContext db, Voucher voucher, CancellationToken ct)
    {
        // AsNoTracking keeps these values apart from the tracked entities the handler goes on to
        // modify.
        var lines = await db.VoucherLines.AsNoTracking()
            .Where(l => l.VoucherId == voucher.Id)
            .Select(l => new LineValue(l.LedgerId, l.Side, l.Amount))
            .ToListAsync(ct);

        var items = await db.VoucherItemLines.AsNoTracking()
            .Where(i => i.VoucherId == voucher.Id)
            .Select(i => new ItemValue(i.StockItemId, i.Quantity, i.Rate, i.Amount, i.IsInward))
            .ToListAsync(ct);

        return new Snapshot(voucher.VoucherDate, voucher.VoucherNumber, voucher.ReferenceNumber,
            voucher.Narration, voucher.PartyLedgerId, voucher.BuyerName, lines, items);
    }

    /// <summary>Snapshot from a voucher already in hand — no second round trip.</summary>
    public static Snapshot Of(Voucher voucher) => new(
        voucher.VoucherDate, voucher.VoucherNumber, voucher.ReferenceNumber,
        voucher.Narration, voucher.PartyLedgerId, voucher.BuyerName,
        voucher.Lines.Select(l => new LineValue(l.LedgerId, l.Side, l.Amount)).ToList(),
        voucher.ItemLines.Select(i => new ItemValue(
            i.StockItemId, i.Quantity, i.Rate, i.Amount, i.IsInward)).ToList());

    // ---- pure comparison ---------------------------------------------------

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static decimal R4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Flattens a snapshot to label → comparable value, resolving every id
    /// through <paramref name="names"/>. Money is rounded (lines 2dp, item
    /// quantities and rates 4dp, item amounts 2dp) so display noise never
    /// manufactures a "change" that did not happen.
    /// </summary>
    public static Dictionary<string, object?> Flatten(Snapshot s, IReadOnlyDictionary<Guid, string> names)
    {
        // An unresolved id gets the same placeholder on both sides, so it alone never makes a
        // difference.
        string Name(Guid id) => names.TryGetValue(id, out var n) ? n : "(deleted)";

        // Ordinal keys mean labels that differ only in case stay separate.
        var f = new Dictionary<string, object?>(StringComparer.Ordinal);

        // The invariant culture keeps the date text identical whatever the server locale, so
        // locale never produces a change.
        f["Date"] = s.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        f["Voucher No"] = s.Number;
        f["Reference No"] = string.IsNullOrWhiteSpace(s.Reference) ? null : s.Reference.Trim();
        f["Narration"] = string.IsNullOrWhiteSpace(s.Narration) ? null : s.Narration.Trim();
        f["Party"] = s.PartyLedgerId is { } p ? Name(p)
            : string.IsNullOrWhiteSpace(s.BuyerName) ? null : s.BuyerName.Trim();

        // Total: the book (Dr) side, falling back to the item amounts when
        // there is no debit side.
        f["Total"] = R2(s.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount) is var dr
                        && dr > 0 ? dr : s.Items.Sum(i => i.Amount));

        // Lines on the same side and ledger are summed into one label. Reordering or splitting
        // lines leaves no change, and Dr and Cr on one ledger stay apart.
        foreach (var g in s.Lines.GroupBy(l => (l.Side, l.LedgerId)))
        {
            var key = (g.Key.Side == BalanceType.Debit ? "Dr" : "Cr") + " " + Name(g.Key.LedgerId);
            f[key] = R2(g.Sum(l => l.Amount));
        }

        // inward/outward split only where the saved voucher has both directions —
        // otherwise a purchase and a sale for the same item would alias.
        var split = s.Items.Any(i => i.IsInward) && s.Items.Any(i => !i.IsInward);
        foreach (var g in s.Items.GroupBy(i => (i.StockItemId, i.IsInward)))
        {
            // The suffix is added only when this snapshot has both directions. A voucher that is
            // all inward or all outward keeps plain labels, so the same item compares across
            // edits.
            var key = "Item " + Name(g.Key.StockItemId) + (split ? g.Key.IsInward ? " [in]" : " [out]" : "");
            var qty = g.Sum(i => i.Quantity);
            var amt = g.Sum(i => i.Amount);
            f[key + " - Qty"] = R4(qty);
            // Rate is derived from the group totals, not taken from a line. For example, lines of
            // 1 @ 4 and 2 @ 3 give qty 3 and amount 10, so the rate is 3.3333. With zero quantity
            // there is nothing to divide by, so the first line's own rate is used.
            f[key + " - Rate"] = qty != 0 ? R4(amt / qty) : R4(g.First().Rate);
            f[key + " - Amount"] = R2(amt);
        }
        return f;
    }

    /// <summary>
    /// Labels whose value differs between the two flattenings — present in one
    /// side only counts, so an added or removed line is a change too.
    /// </summary>
    public static (Dictionary<string, object?> Before, Dictionary<string, object?> After)
        Diff(IReadOnlyDictionary<string, object?> before, IReadOnlyDictionary<string, object?> after)
    {
        var b = new Dictionary<string, object?>(StringComparer.Ordinal);
        var a = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Walk every key of before, then only the keys new in after, so each label is compared
        // once. A label missing on one side reads as null, so an added or removed line shows up
        // against null.
        foreach (var k in before.Keys.Concat(after.Keys.Where(k => !before.ContainsKey(k))))
        {
            var vb = before.GetValueOrDefault(k);
            var va = after.GetValueOrDefault(k);
            // Equals compares decimals by value (1.50 equals 1.5). That is why rounding in Flatten
            // alone decides whether two amounts count as the same.
            if (Equals(vb, va)) continue;
            b[k] = vb;
            a[k] = va;
        }
        return (b, a);
    }

    /// <summary>
    /// Resolves names for everything the two snapshots reference, then writes
    /// the audit row — but ONLY when something actually changed. A re-save of
    /// an unchanged voucher therefore leaves no row, instead of logging an
    /// empty diff.
    /// </summary>
    public static async Task AddAsync(IApplicationDbContext db, ICurrentUserService user,
        Voucher voucher, Snapshot before, Snapshot after, CancellationToken ct)
    {
        var ledgerIds = before.Lines.Select(l => l.LedgerId)
            .Concat(after.Lines.Select(l => l.LedgerId))
            .Concat(new[] { before.PartyLedgerId, after.PartyLedgerId }.Where(x => x.HasValue).Select(x => x!.Value))
            .Distinct().ToList();
        var itemIds = before.Items.Select(i => i.StockItemId)
            .Concat(after.Items.Select(i => i.StockItemId)).Distinct().ToList();

        var names = new Dictionary<Guid, string>();
        // IgnoreQueryFilters lets ledgers hidden by query filters still resolve to their names.
        // The Count check skips the query when there are no ids.
        if (ledgerIds.Count > 0)
            foreach (var l in await db.Ledgers.AsNoTracking().IgnoreQueryFilters()
                .Where(l => ledgerIds.Contains(l.Id)).Select(l => new { l.Id, l.Name }).ToListAsync(ct))
                names[l.Id] = l.Name;
        if (itemIds.Count > 0)
            foreach (var i in await db.StockItems.AsNoTracking().IgnoreQueryFilters()
                .Where(s => itemIds.Contains(s.Id)).Select(s => new { s.Id, s.Name }).ToListAsync(ct))
                names[i.Id] = i.Name;

        var (lb, la) = Diff(Flatten(before, names), Flatten(after, names));
        // Diff fills both maps with the same keys, so checking one suffices.
        if (lb.Count == 0) return;  // nothing changed — do not write a hollow row

        // The row is only added to the context; it is written when the caller saves.
        db.AuditLogs.Add(new AuditLog(
            user.UserId, voucher.CompanyId, Entity, voucher.Id.ToString(), Action,
            JsonSerializer.Serialize(lb),
            JsonSerializer.Serialize(la),
            user.IpAddress));
    }

    // =================================================================
    //  Records
    // =================================================================

    /// <param name="Side">Debit / Credit — the BOOK side, never Dr/Cr text.</param>
    public sealed record LineValue(Guid LedgerId, BalanceType Side, decimal Amount);

    public sealed record ItemValue(Guid StockItemId, decimal Quantity, decimal Rate, decimal Amount, bool IsInward);

    public sealed record Snapshot(
        DateOnly Date, string Number, string? Reference, string? Narration,
        Guid? PartyLedgerId, string? BuyerName,
        IReadOnlyList<LineValue> Lines, IReadOnlyList<ItemValue> Items);
}
