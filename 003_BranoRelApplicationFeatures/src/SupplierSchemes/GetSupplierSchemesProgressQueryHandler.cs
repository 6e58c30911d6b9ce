/*
 * Reports each supplier scheme's progress against its slab ladder for one company as of a given
 * date. It loads the schemes, then the supplier and item-group names, and then runs one query for
 * posted purchase and debit-note item lines over the span of all the schemes. Each scheme filters
 * those lines in memory by supplier and optional item group. `Windows` splits the scheme's
 * validity into period windows, and the signed quantity or amount is summed per window. `Window`
 * then turns each total into slab standing, pace and projection.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.SupplierSchemes;

/// <summary>
/// Live progress of every supplier-linked scheme (achieved vs target, slabs,
/// projection). Purchases count positive, Purchase Returns negative.
/// </summary>
public sealed partial class GetSupplierSchemesProgressQueryHandler
    : IRequestHandler<GetSupplierSchemesProgressQuery, SupplierSchemesProgressDto>
{
    private readonly IApplicationDbContext _db;
    public GetSupplierSchemesProgressQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<SupplierSchemesProgressDto> Handle(GetSupplierSchemesProgressQuery request, CancellationToken ct)
    {
        // asOf decides each window's status and which window counts as current.
        var asOf = request.AsOfDate ?? BusinessClock.Today;
        var schemes = await _db.SupplierSchemes.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId && (request.IncludeInactive || s.IsActive))
            .OrderBy(s => s.Name)
            .ToListAsync(ct);
        // Returning here also keeps the Min and Max below from running on an empty list, which
        // would throw.
        if (schemes.Count == 0) return new SupplierSchemesProgressDto(asOf, []);

        var supplierIds = schemes.Select(s => s.SupplierLedgerId).Distinct().ToList();
        // A scheme without an item group covers every group of its supplier, so only set ids need
        // names.
        var groupIds = schemes.Where(s => s.ItemGroupId.HasValue).Select(s => s.ItemGroupId!.Value).Distinct().ToList();
        var names = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && supplierIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);
        var groups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId && groupIds.Contains(g.Id))
            .ToDictionaryAsync(g => g.Id, g => g.Name, ct);

        // Purchases and purchase returns (debit notes) of the suppliers over the schemes' whole span.
        var spanFrom = schemes.Min(s => s.ValidFrom);
        // One query covers all schemes. Each scheme later keeps only the lines inside its own
        // windows, and those windows never reach past its ValidFrom or ValidTo.
        var spanTo = schemes.Max(s => s.ValidTo);
        var moves = await (from i in _db.VoucherItemLines.AsNoTracking()
                           join v in _db.Vouchers.AsNoTracking() on i.VoucherId equals v.Id
                           join t in _db.VoucherTypes.AsNoTracking() on v.VoucherTypeId equals t.Id
                           join si in _db.StockItems.AsNoTracking() on i.StockItemId equals si.Id
                           where v.CompanyId == request.CompanyId
                                 && v.Status == VoucherStatus.Posted
                                 && (t.Category == VoucherCategory.Purchase || t.Category == VoucherCategory.DebitNote)
                                 && v.PartyLedgerId != null && supplierIds.Contains(v.PartyLedgerId.Value)
                                 && v.VoucherDate >= spanFrom && v.VoucherDate <= spanTo
                           select new
                           {
                               // A purchase adds with sign +1 and a debit note subtracts with sign
                               // -1, so returns lower the achievement.
                               Supplier = v.PartyLedgerId!.Value, v.VoucherDate, si.ItemGroupId,
                               Sign = t.Category == VoucherCategory.Purchase ? 1m : -1m,
                               i.Quantity, i.Amount,
                           })
                          .ToListAsync(ct);

        var result = new List<SupplierSchemeProgressDto>();
        foreach (var s in schemes)
        {
            // The ascending order is required by `Window`, which indexes `slabs[reached - 1]` as
            // the highest slab reached and takes the first higher target as the next one.
            var slabs = SchemeJson.Read(s.SlabsJson).OrderBy(x => x.Target).ToList();
            var mine = moves.Where(m => m.Supplier == s.SupplierLedgerId
                                        && (s.ItemGroupId is null || m.ItemGroupId == s.ItemGroupId)).ToList();
            var windows = Windows(s.Period, s.ValidFrom, s.ValidTo)
                .Select(w =>
                {
                    // Both window bounds are inclusive. The basis picks quantity or amount, and
                    // the total is rounded to 2 places before it is compared with the slabs.
                    var achieved = mine.Where(m => m.VoucherDate >= w.From && m.VoucherDate <= w.To)
                        .Sum(m => m.Sign * (s.Basis == SchemeBasis.PurchaseQuantity ? m.Quantity : m.Amount));
                    return Window(w.From, w.To, w.Label, Math.Round(achieved, 2, MidpointRounding.AwayFromZero), slabs, asOf);
                })
                .ToList();
            // This is null when asOf falls before or after every window of the scheme.
            var current = windows.FirstOrDefault(w => w.From <= asOf && asOf <= w.To);

            result.Add(new SupplierSchemeProgressDto(
                s.Id, s.Name, s.SupplierLedgerId,
                names.GetValueOrDefault(s.SupplierLedgerId) ?? "(supplier removed)",
                s.Brand, s.Period, s.Basis,
                s.ItemGroupId is { } gid ? groups.GetValueOrDefault(gid) : null,
                s.ValidFrom, s.ValidTo, slabs, windows, current, s.Notes));
        }
        return new SupplierSchemesProgressDto(asOf, result);
    }

    /// <summary>
    /// One window's standing against the slab ladder: the slab reached, the next target and what
    /// is short of it, and - for the running window - the pace needed and the straight-line
    /// projection to the window's end.
    /// </summary>
    private static SchemeWindowDto Window(DateOnly from, DateOnly to, string label, decimal achieved,
        IReadOnlyList<SchemeSlab> slabs, DateOnly asOf)
    {
        var status = asOf < from ? "Upcoming" : asOf > to ? "Closed" : "Running";
        var totalDays = to.DayNumber - from.DayNumber + 1;
        // daysLeft counts asOf itself. For a window of 1 to 30 April with asOf 10 April, totalDays
        // is 30, daysLeft is 21 and elapsed is 9.
        var daysLeft = status switch { "Upcoming" => totalDays, "Running" => to.DayNumber - asOf.DayNumber + 1, _ => 0 };

        // With ascending targets this count equals the index just past the highest slab met. For
        // example, targets 500 and 1000 with 700 achieved give reached 1 and next 1000.
        var reached = slabs.Count(x => x.Target <= achieved);
        var next = slabs.FirstOrDefault(x => x.Target > achieved);
        var shortfall = next is null ? 0m : next.Target - achieved;
        // With 300 short and 21 days left this is 14.29 per day. It is 0 for closed windows.
        var neededPerDay = daysLeft > 0 ? Math.Round(shortfall / daysLeft, 2, MidpointRounding.AwayFromZero) : 0m;

        var elapsed = totalDays - daysLeft;
        // The projection extends the current pace linearly over the whole window: 900 achieved in
        // 9 of 30 days projects to 3000. On a running window's first day elapsed is 0, and for
        // upcoming or closed windows the achieved value is kept.
        var projected = status == "Running" && elapsed > 0
            ? Math.Round(achieved / elapsed * totalDays, 2, MidpointRounding.AwayFromZero)
            : achieved;
        // The highest slab whose target the projection meets, or none.
        var projectedSlab = slabs.LastOrDefault(x => x.Target <= projected);

        return new SchemeWindowDto(from, to, label, status, achieved,
            reached, reached > 0 ? SchemeJson.Reward(slabs[reached - 1]) : "",
            next?.Target, next is null ? null : SchemeJson.Reward(next),
            shortfall, daysLeft, neededPerDay, projected,
            projectedSlab is null ? "" : SchemeJson.Reward(projectedSlab),
            next is null ? 100m : Math.Round(achieved / next.Target * 100m, 1, MidpointRounding.AwayFromZero));
    }

    /// <summary>Achievement period windows overlapping [from, to].</summary>
    public static List<(DateOnly From, DateOnly To, string Label)> Windows(SchemePeriod period, DateOnly from, DateOnly to)
    {
        var list = new List<(DateOnly, DateOnly, string)>();
        // A whole-scheme period gives one window that spans exactly the validity range.
        if (period == SchemePeriod.WholeScheme)
        {
            list.Add((from, to, $"{from:dd MMM yyyy} - {to:dd MMM yyyy}"));
            return list;
        }
        int step = period switch
        {
            SchemePeriod.Quarterly => 3,
            SchemePeriod.HalfYearly => 6,
            SchemePeriod.Yearly => 12,
            _ => 1,
        };
        // The shift counts months since April, rounded down to a multiple of step, so windows
        // align to an April-start financial year. For a quarterly scheme starting 15 Aug 2024,
        // (8-4+12)%12 is 4, which gives shift 3 and a first window starting 1 Jul 2024.
        int shift = (from.Month - 4 + 12) % 12 / step * step;          // anchor: April
        var fyStart = new DateOnly(from.Month >= 4 ? from.Year : from.Year - 1, 4, 1).AddMonths(shift);
        // Windows are capped at 240.
        for (var w = fyStart; w <= to && list.Count < 240; w = w.AddMonths(step))
        {
            var wTo = w.AddMonths(step).AddDays(-1);
            // The first and last windows are clipped to [from, to], while the label still names
            // the full calendar window.
            var fTo = w < from ? from : w;
            var tTo = wTo > to ? to : wTo;
            string label = period switch
            {
                SchemePeriod.Monthly => w.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                SchemePeriod.Quarterly => $"Q{(w.Month - 4 + 12) % 12 / 3 + 1} {FyLabel(w)} ({w:MMM}-{wTo:MMM})",
                SchemePeriod.HalfYearly => $"H{(w.Month - 4 + 12) % 12 / 6 + 1} {FyLabel(w)} ({w:MMM}-{wTo:MMM})",
                _ => "FY " + FyLabel(w),
            };
            list.Add((fTo, tTo, label));
        }
        return list;
    }

    private static string FyLabel(DateOnly d)
    {
        // A date's financial year begins the previous April when its month is before April, so Feb
        // 2025 is labelled 2024-25.
        int y = d.Month >= 4 ? d.Year : d.Year - 1;
        return $"{y}-{(y + 1) % 100:00}";
    }
}
