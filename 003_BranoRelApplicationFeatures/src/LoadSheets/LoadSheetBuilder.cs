using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// The shared LOAD SHEET builder. It loads the chosen STORED documents
/// (sales orders, delivery notes, invoices) with their own lines and
/// computes rows + totals from them in one place. The printable and the
/// xlsx therefore take the same rules.
///
/// QUANTITY SEMANTICS: the Load Sheet quantity is the STOCK-UNIT
/// dispatched quantity. A line is eligible only when its dispatched
/// quantity is greater than zero, and that quantity is the one shown.
/// </summary>
public static partial class LoadSheetBuilder
{
    public static readonly VoucherCategory[] Categories =
        { VoucherCategory.SalesOrder, VoucherCategory.DeliveryNote, VoucherCategory.Sales, VoucherCategory.PosInvoice };

    /// <summary>
    /// This is the subset of Categories that counts as invoices.
    /// </summary>
    public static readonly VoucherCategory[] InvoiceCategories =
        { VoucherCategory.Sales, VoucherCategory.PosInvoice };

    public static string KindOf(VoucherCategory c) => c switch
    {
        VoucherCategory.SalesOrder => "Sales Order",
        VoucherCategory.DeliveryNote => "Delivery Note",
        VoucherCategory.Sales => "Sales Invoice",
        VoucherCategory.PosInvoice => "POS Invoice",
        _ => c.ToString()
    };

    /// <summary>
    /// Loads bills (+ resolved item header) for the given stored voucher
    /// ids of the company.
    /// </summary>
    public static async Task<List<Bill>> LoadBillsAsync(
        IApplicationDbContext db, Guid companyId,
        IReadOnlyCollection<Guid> voucherIds, CancellationToken ct)
    {
        // An empty id set returns early, without querying.
        if (voucherIds.Count == 0) return new List<Bill>();
        // Duplicate ids are removed before they go into the query's IN list.
        var ids = voucherIds.Distinct().ToList();
        return await LoadBillsAsync(db, companyId,
            db.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == companyId && ids.Contains(v.Id)), ct);
    }

    /// <summary>
    /// PURE core: bills (in the order given) + item header + route
    /// names (+ optional balances) → rows, merged items (group, then
    /// item-name order), totals. Callers pass bills already in display
    /// order.
    /// </summary>
    public static LoadSheetContent Build(
        IReadOnlyList<Bill> billsInOrder,
        IReadOnlyDictionary<Guid, ItemInfo> itemInfo,
        IReadOnlyDictionary<Guid, string> routeNames,
        IReadOnlyDictionary<Guid, decimal>? balances)
    {
        var bills = new List<LoadSheetBillDto>();
        // Sequence numbers start at 1 and follow the order of billsInOrder.
        var sequence = 0;
        foreach (var bill in billsInOrder)
        {
            sequence++;
            // Weight is dispatched quantity × unit weight. Items without a header add no weight.
            var weight = bill.Items.Sum(i =>
                i.Quantity * (itemInfo.TryGetValue(i.StockItemId, out var info) ? info.UnitWeight : 0m));
            bills.Add(new LoadSheetBillDto(
                sequence,
                bill.VoucherId,
                bill.VoucherNumber,
                bill.VoucherDate,
                KindOf(bill.Category),
                bill.PartyLedgerId,
                bill.PartyName,
                bill.Address,
                bill.Phone,
                bill.RouteId is { } routeId && routeNames.TryGetValue(routeId, out var routeName)
                    ? routeName
                    : null,
                bill.Items.Count,
                Math.Round(bill.Items.Sum(i => i.Quantity), 3, MidpointRounding.AwayFromZero),
                bill.Amount,
                Math.Round(weight, 3, MidpointRounding.AwayFromZero),
                bill.PartyLedgerId is { } ledgerId && balances != null && balances.TryGetValue(ledgerId, out var balance)
                    ? Math.Round(balance, 2, MidpointRounding.AwayFromZero)
                    : (decimal?)null));
        }

        // Each array is index-parallel to that bill's Items. The merge below looks it up as
        // withTax[bill index][line index], so both must iterate the same lists in the same order.
        var withTax = billsInOrder.Select(b => AmountsWithTax(b, itemInfo)).ToList();

        var items = billsInOrder
            .SelectMany((b, index) => b.Items.Select((i, k) => new
            {
                Bill = b,
                Sequence = index + 1,
                Item = i,
                WithTax = withTax[index][k]
            }))
            .GroupBy(x => x.Item.StockItemId)
            .Select(g =>
            {
                // info stays null for stock items missing from the dictionary. Name, weight and
                // pack text then fall back to "(item removed)", zero and base-only text.
                itemInfo.TryGetValue(g.Key, out var info);
                var quantity = g.Sum(x => x.Item.Quantity);
                // Alt quantity is null when the item has no alt factor.
                decimal? altQuantity = info?.AltFactor is { } factor
                    ? Math.Round(quantity * factor, 3, MidpointRounding.AwayFromZero)
                    : null;
                return new LoadSheetItemDto(
                    g.Key,
                    info?.Name ?? "(item removed)",
                    info?.Code,
                    info?.GroupName,
                    info?.UnitName,
                    Math.Round(quantity, 3, MidpointRounding.AwayFromZero),
                    info?.AltUnitName,
                    altQuantity,
                    PackText(quantity, info),
                    Math.Round(g.Sum(x => x.Item.Amount), 2, MidpointRounding.AwayFromZero),
                    Math.Round(quantity * (info?.UnitWeight ?? 0m), 3, MidpointRounding.AwayFromZero),
                    g.Select(x => x.Sequence).Distinct().Count(),
                    g.GroupBy(x => x.Sequence)
                        .OrderBy(d => d.Key)
                        .Select(d => new LoadSheetItemDropDto(
                            d.Key,
                            d.First().Bill.PartyName,
                            d.First().Bill.VoucherNumber,
                            Math.Round(d.Sum(x => x.Item.Quantity), 3, MidpointRounding.AwayFromZero)))
                        .ToList(),
                    Math.Round(g.Sum(x => x.WithTax), 2, MidpointRounding.AwayFromZero));
            })
            .OrderBy(i => i.GroupName ?? "\uFFFF", StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.ItemName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var totals = new LoadSheetTotalsDto(
            bills.Select(b => b.PartyLedgerId?.ToString() ?? b.PartyName.ToUpperInvariant()).Distinct().Count(),
            bills.Count,
            items.Count,
            Math.Round(items.Sum(i => i.Quantity), 3, MidpointRounding.AwayFromZero),
            Math.Round(bills.Sum(b => b.Amount), 2, MidpointRounding.AwayFromZero),
            Math.Round(items.Sum(i => i.Weight), 3, MidpointRounding.AwayFromZero));

        return new LoadSheetContent(bills, items, totals);
    }

    /// <summary>
    /// PACK TEXT: qty + " " + unit, with each part gated on its own.
    /// When the factor is >= 1, the text gives whole base units plus the
    /// fraction in alt units. When the factor is below 1, it gives whole
    /// alt units plus the bounded base-unit remainder. Formatting is
    /// fixed-point (no scientific notation). A zero or negative factor,
    /// or a missing alt NAME, falls back to base-only text.
    /// </summary>
    public static string PackText(decimal quantity, ItemInfo? info)
    {
        var baseName = info?.UnitName ?? string.Empty;
        // A missing, zero or negative factor, or a blank alt unit name, gives plain base-unit
        // text. This also keeps the later division by factor safe.
        if (info?.AltFactor is not { } factor || factor <= 0
            || string.IsNullOrWhiteSpace(info.AltUnitName))
            return Join(Fmt(quantity), baseName);

        decimal whole, remainder;
        string firstUnit, secondUnit;
        if (factor >= 1)
        {
            // For factor >= 1, whole base units come first, and the fraction is restated in alt
            // units. Example: 2.5 with factor 12 gives "2 <base> 6 <alt>".
            whole = Math.Floor(quantity);
            remainder = Math.Round((quantity - whole) * factor, 3, MidpointRounding.AwayFromZero);
            firstUnit = baseName;
            secondUnit = info.AltUnitName;
            // Rounding the remainder to 3 places can push it up to a full factor. Example:
            // quantity 1.9999999 with factor 1000 gives 999.9999, which rounds to 1000. This is
            // carried into whole, so the text reads "2" rather than "1 … 1000".
            if (remainder >= factor) { whole += 1; remainder -= factor; }
        }
        else
        {
            var altPerBase = 1m / factor;
            // For factor < 1, the value is rounded to 6 places before the floor, so a product just
            // under an integer still counts as a whole alt unit. Example: factor 0.25 and quantity
            // 10 give whole 2 and remainder 10 − 2×4 = 2, so "2 <alt> 2 <base>".
            whole = Math.Floor(Math.Round(quantity * factor, 6, MidpointRounding.AwayFromZero));
            remainder = Math.Round(quantity - whole * altPerBase, 3, MidpointRounding.AwayFromZero);
            // Rounding can leave a tiny negative remainder. It is clamped to zero so no negative
            // quantity is printed.
            if (remainder < 0) remainder = 0;
            firstUnit = info.AltUnitName;
            secondUnit = baseName;
        }
        // With no whole units, only the remainder is shown in the second unit. A zero quantity
        // gives "0" followed by that unit.
        if (whole == 0)
            return Join(Fmt(remainder), secondUnit);
        return remainder == 0
            ? Join(Fmt(whole), firstUnit)
            : Join(Fmt(whole), firstUnit) + " " + Join(Fmt(remainder), secondUnit);
    }

    private static string Join(string qty, string unit) =>
        string.IsNullOrWhiteSpace(unit) ? qty : qty + " " + unit;

    /// <summary>Fixed-point rendering, no trailing zeroes (1, 400, 0.5).</summary>
    private static string Fmt(decimal d) => d == Math.Floor(d)
        ? d.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
        : d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or null when every value is blank.
    /// </summary>
    private static string? FirstText(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    public sealed partial record Bill(
        Guid VoucherId, string VoucherNumber, DateOnly VoucherDate, VoucherCategory Category,
        VoucherStatus Status, Guid? PartyLedgerId, string PartyName, string Address, string Phone,
        Guid? RouteId, decimal Amount, string DeliveryStatus, Guid? ConvertedToInvoiceVoucherId,
        List<BillItem> Items,
        bool ValueFromItems = false);

    /// <summary>
    /// Gross display amounts for a bill's lines: line Amount + the
    /// item's own GST rate (items may carry different rates). When the
    /// bill value came from its items, or there is nothing to allocate,
    /// each line shows its own grossed amount. Otherwise each line shows
    /// its share of the bill amount in proportion to its grossed amount,
    /// so the per-bill sum equals the bill amount.
    /// </summary>
    /// <param name="bill">Bill to compute gross amounts for.</param>
    /// <param name="itemInfo">Item metadata carrying the GST rate.</param>
    /// <returns>Array index-parallel to bill.Items carrying grossed amounts.</returns>
    public static decimal[] AmountsWithTax(Bill bill, IReadOnlyDictionary<Guid, ItemInfo> itemInfo)
    {
        // The basis is the line amount grossed up by the item's GST percent. Example: 200 at 18
        // gives 236. Unknown items are taken at 0 percent.
        var basis = bill.Items
            .Select(i => i.Amount * (1m + (itemInfo.TryGetValue(i.StockItemId, out var info) ? info.GstRate : 0m) / 100m))
            .ToArray();
        var result = new decimal[basis.Length];
        if (basis.Length == 0) return result;
        var sum = basis.Sum();
        // There is no proportional split when the bill value came from its items, or when either
        // total is zero or negative. Each line then shows its own grossed amount, and the lines
        // need not add up to the bill amount.
        if (bill.ValueFromItems || sum <= 0m || bill.Amount <= 0m)
        {
            for (var k = 0; k < basis.Length; k++)
                result[k] = Math.Round(basis[k], 2, MidpointRounding.AwayFromZero);
            return result;
        }
        // Largest share takes the rounding residual.
        int top = 0; decimal alloc = 0;
        for (var k = 0; k < basis.Length; k++)
        {
            // Each line's share is bill amount × basis / sum, rounded to 2 places. The guard above
            // ensures sum is positive here, so the division cannot fail.
            result[k] = Math.Round(bill.Amount * basis[k] / sum, 2, MidpointRounding.AwayFromZero);
            alloc += result[k];
            if (basis[k] > basis[top]) top = k;
        }
        // The rounding residual goes to the line with the largest basis, so the line amounts add
        // up exactly to the bill amount. With ties, the first such line wins, because the
        // comparison is strict. Example: amount 100 over three equal lines gives 33.33 each, alloc
        // 99.99, and the first line becomes 33.34.
        result[top] += bill.Amount - alloc;
        return result;
    }
}
