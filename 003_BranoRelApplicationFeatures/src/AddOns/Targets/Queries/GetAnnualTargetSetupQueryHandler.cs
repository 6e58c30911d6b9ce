/*
 * Builds the annual target setup for one company over a financial year that runs from April to
 * March. The handler first reads the saved monthly targets for those twelve months. One pass over
 * them gathers the category names that carry a positive quantity, price or cost rate, along with
 * the overhead heads found in the custom overhead JSON. It then loads active stock items and all
 * stock groups. Each month's summary keeps only items from the gathered category set and reprices
 * their present cost from that stock data.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

public class GetAnnualTargetSetupQueryHandler : IRequestHandler<GetAnnualTargetSetupQuery, AnnualTargetSetupDto>
{
    private readonly IApplicationDbContext _db;

    public GetAnnualTargetSetupQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<AnnualTargetSetupDto> Handle(GetAnnualTargetSetupQuery request, CancellationToken cancellationToken)
    {
        // The months follow financial-year order. For a FinancialYearStart of 2024, they run from
        // Apr 2024 to Dec 2024, then from Jan 2025 to Mar 2025.
        var fyMonths = new List<(int Year, int Month, string Label)>
        {
            (request.FinancialYearStart, 4, "Apr"), (request.FinancialYearStart, 5, "May"), (request.FinancialYearStart, 6, "Jun"),
            (request.FinancialYearStart, 7, "Jul"), (request.FinancialYearStart, 8, "Aug"), (request.FinancialYearStart, 9, "Sep"),
            (request.FinancialYearStart, 10, "Oct"), (request.FinancialYearStart, 11, "Nov"), (request.FinancialYearStart, 12, "Dec"),
            (request.FinancialYearStart + 1, 1, "Jan"), (request.FinancialYearStart + 1, 2, "Feb"), (request.FinancialYearStart + 1, 3, "Mar")
        };

        // The filter matches the same twelve year-month pairs as fyMonths, so only this financial
        // year's records for the company are loaded.
        var savedTargets = await _db.MonthlyTargets.AsNoTracking()
            .Include(x => x.Items)
            .Where(x => x.CompanyId == request.CompanyId &&
                ((x.Year == request.FinancialYearStart && x.Month >= 4 && x.Month <= 12) ||
                 (x.Year == request.FinancialYearStart + 1 && x.Month >= 1 && x.Month <= 3)))
            .ToListAsync(cancellationToken);

        // Both sets compare trimmed text case-insensitively, so "Paint" and "paint " collapse into
        // one entry.
        var activeCategoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var distinctOverheadHeads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var targetEntry in savedTargets)
        {
            foreach (var item in targetEntry.Items)
            {
                // A row whose quantity, price and cost rate are all zero or negative does not make
                // its category active.
                if (!string.IsNullOrWhiteSpace(item.ItemCategoryName) &&
                    (item.TargetSalesQuantity > 0 || item.AvgSellingPrice > 0 || item.AvgCostRate > 0))
                {
                    activeCategoryNames.Add(item.ItemCategoryName.Trim());
                }
            }

            if (!string.IsNullOrWhiteSpace(targetEntry.CustomOverheadsJson))
            {
                try
                {
                    // Only the keys are gathered here as overhead heads. The amounts are parsed
                    // again for each month further down.
                    var parsedDict = JsonSerializer.Deserialize<Dictionary<string, decimal>>(targetEntry.CustomOverheadsJson);
                    if (parsedDict != null)
                    {
                        foreach (var key in parsedDict.Keys)
                        {
                            if (!string.IsNullOrWhiteSpace(key))
                                distinctOverheadHeads.Add(key.Trim());
                        }
                    }
                }
                catch { /* Ignore malformed historical JSON dictionaries */ }
            }
        }

        var stockItems = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId && s.IsActive)
            .ToListAsync(cancellationToken);

        var stockGroups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Granularity decides whether the offered names are stock group names or active stock item
        // names, sorted with default string ordering.
        var sortedNames = request.Granularity == TargetGranularity.ItemCategory
            ? stockGroups.Select(g => g.Name).OrderBy(n => n).ToList()
            : stockItems.Select(s => s.Name).OrderBy(n => n).ToList();

        var monthlyBreakdowns = new List<AnnualTargetMonthSummaryDto>();
        foreach (var (year, month, label) in fyMonths)
        {
            // If two records share a year and month, the first one returned is used. A month with
            // no record yields zero costs and no items.
            var targetEntry = savedTargets.FirstOrDefault(x => x.Year == year && x.Month == month);
            var itemDetails = new List<MonthlyTargetItemDetailDto>();

            if (targetEntry != null && targetEntry.Items.Count > 0)
            {
                foreach (var item in targetEntry.Items)
                {
                    // A category becomes active from any month's figures, so an item with all
                    // zeros is still listed here when its category has positive figures in another
                    // month.
                    if (!activeCategoryNames.Contains(item.ItemCategoryName.Trim())) continue;

                    // The present cost is rounded to two places away from zero, so 12.345 becomes
                    // 12.35.
                    var presentCostRepriced = GetMonthlyTargetSetupQueryHandler.GetPresentCostFromCoreDb(
                        item.ItemCategoryName, item.StockItemId, item.StockItemGroupId, stockItems, stockGroups);

                    itemDetails.Add(new MonthlyTargetItemDetailDto(
                        item.Id, item.ItemCategoryName, item.StockItemId, item.StockItemGroupId,
                        item.TargetSalesQuantity, item.AvgSellingPrice, item.AvgCostRate,
                        item.ExpectedSalesValue, item.ExpectedGpPercent, item.ExpectedGpAmount,
                        item.TargetProductionQuantity, null, Math.Round(presentCostRepriced, 2, MidpointRounding.AwayFromZero)
                    ));
                }
            }

            Dictionary<string, decimal>? parsedOverheads = null;
            if (!string.IsNullOrWhiteSpace(targetEntry?.CustomOverheadsJson))
            {
                // Malformed JSON leaves parsedOverheads null, while the raw string is still passed
                // into the summary.
                try { parsedOverheads = JsonSerializer.Deserialize<Dictionary<string, decimal>>(targetEntry.CustomOverheadsJson); }
                catch { }
            }

            // The label joins the short month name with the last two digits of the year, so Jan
            // with 2025 gives "Jan 25".
            monthlyBreakdowns.Add(new AnnualTargetMonthSummaryDto(
                year, month, $"{label} {year.ToString().Substring(2)}",
                targetEntry?.ExpectedLabourCost ?? 0m,
                targetEntry?.ExpectedElectricityCost ?? 0m,
                targetEntry?.ExpectedOtherExpenses ?? 0m,
                targetEntry?.ExpectedGroupExpenses ?? 0m,
                itemDetails, targetEntry?.CustomOverheadsJson, parsedOverheads
            ));
        }

        return new AnnualTargetSetupDto(
            request.CompanyId, request.FinancialYearStart, request.Granularity,
            activeCategoryNames.OrderBy(c => c).ToList(), sortedNames, monthlyBreakdowns,
            distinctOverheadHeads.OrderBy(h => h).ToList()
        );
    }
}
