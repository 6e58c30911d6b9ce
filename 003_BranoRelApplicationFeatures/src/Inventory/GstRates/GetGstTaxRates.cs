using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.GstRates;

public sealed record GstTaxRateDto(
    System.Guid? Id,
    decimal RatePercent,
    string? Description,
    // true = a Standard canonical GST rate (synthesised, no GstTaxRate row needed yet).
    bool IsStandard,
    bool IsActive,
    int ItemCount,
    // true = the rate is one of StandardGstRates.PortalRates, i.e. the portal accepts it.
    bool AcceptedByPortal);

/// <summary>
/// Canonical GST rate registry (All) and the set of rates the portal accepts (PortalRates).
/// </summary>
public static class StandardGstRates
{
    public static readonly IReadOnlyList<decimal> All =
        new decimal[] { 0m, 0.1m, 0.25m, 1.5m, 3m, 5m, 6m, 12m, 18m, 28m, 40m };

    /// <summary>
    /// Also holds 1 and 7.5, which are not in All, so user-added rows at those rates still show
    /// AcceptedByPortal.
    /// </summary>
    public static readonly IReadOnlyList<decimal> PortalRates =
        new decimal[] { 0m, 0.1m, 0.25m, 1m, 1.5m, 3m, 5m, 6m, 7.5m, 12m, 18m, 28m, 40m };

    /// <summary>
    /// Rounds to two decimals first, so 12.004 counts as standard 12 and 12.006 does not.
    /// </summary>
    public static bool IsStandard(decimal rate) => All.Contains(decimal.Round(rate, 2));

    public static bool IsPortalRate(decimal rate) => PortalRates.Contains(decimal.Round(rate, 2));
}

/// <summary>"GST Tax Type" dropdown: every standard GST rate first (synthesised,
/// IsStandard=true, not persisted as GstTaxRate rows) with a live item count, then any
/// user-added GstTaxRate rows. Every row carries AcceptedByPortal (StandardGstRates.IsPortalRate).
/// </summary>
public sealed record GetGstTaxRatesQuery(System.Guid CompanyId, bool ActiveOnly = false)
    : IRequest<List<GstTaxRateDto>>, ICompanyScopedRequest;

public sealed class GetGstTaxRatesQueryHandler
    : IRequestHandler<GetGstTaxRatesQuery, List<GstTaxRateDto>>
{
    private readonly IApplicationDbContext _db;
    public GetGstTaxRatesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<GstTaxRateDto>> Handle(GetGstTaxRatesQuery request, CancellationToken ct)
    {
        var dbRows = await _db.GstTaxRates.AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId)
            .ToListAsync(ct);

        // Null GstRatePercent excluded.
        var counts = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId && s.GstRatePercent != null)
            .GroupBy(s => s.GstRatePercent!.Value)
            .Select(g => new { Rate = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // Sums every stored rate that rounds to the same two decimals, so items at 5.004 and 5.00
        // both count toward 5.
        int CountFor(decimal rate) =>
            counts.Where(c => decimal.Round(c.Rate, 2) == rate).Sum(c => c.Count);

        // Standard rates first -- always complete, regardless of request.ActiveOnly;
        // standards have no persisted IsActive state to filter by.
        var result = StandardGstRates.All
            .Select(r => new GstTaxRateDto(null, r, null, true, true, CountFor(r),
                StandardGstRates.IsPortalRate(r)))
            .ToList();

        foreach (var r in dbRows)
        {
            // An inactive row matching a standard rate is skipped here, so that standard row keeps
            // a null Description.
            if (request.ActiveOnly && !r.IsActive) continue;
            // Decimal equality ignores scale, so a stored 5.00 matches standard 5, but 5.001 does
            // not and is added as its own row.
            var existingIdx = result.FindIndex(s =>
                s.IsStandard && s.RatePercent == r.RatePercent);
            if (existingIdx >= 0)
            {
                // Only the description is taken; the standard row keeps a null Id, IsActive true
                // and its count.
                result[existingIdx] = result[existingIdx] with { Description = r.Description };
                continue;
            }
            result.Add(new GstTaxRateDto(r.Id, r.RatePercent, r.Description, false, r.IsActive,
                CountFor(r.RatePercent),
                StandardGstRates.IsPortalRate(r.RatePercent)));
        }

        // The final order is by rate, with the standard row ahead of a user row at the same rate.
        return result
            .OrderBy(r => r.RatePercent)
            .ThenBy(r => r.IsStandard ? 0 : 1)
            .ToList();
    }
}
