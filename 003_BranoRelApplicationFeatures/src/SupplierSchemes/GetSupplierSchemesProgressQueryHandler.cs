using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using MediatR;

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

    /// <summary>Achievement period windows overlapping [from, to].</summary>
    public static List<(DateOnly From, DateOnly To, string Label)> Windows(SchemePeriod period, DateOnly from, DateOnly to)
    {
        var list = new List<(DateOnly, DateOnly, string)>();
        if (period == SchemePeriod.Custom)
        {
            list.Add((from, to, $"{from:dd MMM yyyy} - {to:dd MMM yyyy}"));
            return list;
        }
        int step = period switch
        {
            SchemePeriod.Quarter => 3,
            SchemePeriod.HalfYear => 6,
            SchemePeriod.Year => 12,
            _ => 1,
        };
        // Rounds down to the start of the period that holds from, counted from April; e.g.
        // quarterly with from in August gives (8-4)%12=4, 4/3*3=3, so July.
        int shift = (from.Month - 4 + 12) % 12 / step * step;          // anchor: April
        var fyStart = new DateOnly(from.Month >= 4 ? from.Year : from.Year - 1, 4, 1).AddMonths(shift);
        // Windows are capped at 240, so a very long range stops early rather than looping without
        // bound.
        for (var w = fyStart; w <= to && list.Count < 240; w = w.AddMonths(step))
        {
            var wTo = w.AddMonths(step).AddDays(-1);
            // The first and last windows are clipped to [from, to]; the label still names the
            // whole period.
            var fTo = w < from ? from : w;
            var tTo = wTo > to ? to : wTo;
            string label = period switch
            {
                SchemePeriod.Month => w.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                SchemePeriod.Quarter => $"Q{(w.Month - 4 + 12) % 12 / 3 + 1} {FyLabel(w)} ({w:MMM}-{wTo:MMM})",
                SchemePeriod.HalfYear => $"H{(w.Month - 4 + 12) % 12 / 6 + 1} {FyLabel(w)} ({w:MMM}-{wTo:MMM})",
                _ => "FY " + FyLabel(w),
            };
            list.Add((fTo, tTo, label));
        }
        return list;
    }

    private static string FyLabel(DateOnly d)
    {
        // January to March belong to the financial year that began the previous April; e.g. Feb
        // 2025 gives "2024-25".
        int y = d.Month >= 4 ? d.Year : d.Year - 1;
        return $"{y}-{(y + 1) % 100:00}";
    }
}
