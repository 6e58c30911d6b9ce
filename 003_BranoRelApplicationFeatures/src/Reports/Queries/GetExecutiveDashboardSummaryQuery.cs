/*
 * Builds an executive dashboard of sales, purchases, units, gross profit and margin for eight date
 * ranges: today, yesterday, this week, last week, this month, last month, this financial year and
 * last financial year. The handler reads the company's financial-year start and fetches posted
 * voucher item lines once, from the earliest range start through the as-of date. It can narrow
 * those lines to an item group and its sub-groups, then prices each sale line at a voucher-time
 * cost rate. Each line is added to every range that holds its date, using an accumulator array
 * parallel to the ranges, and the totals are rounded into metrics in a fixed order.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// AsOfDate defaults to the business clock's today. ItemGroupId, when set, limits the lines to that
/// group's subtree.
/// </summary>
public record GetExecutiveDashboardSummaryQuery(
    Guid CompanyId,
    DateOnly? AsOfDate = null,
    Guid? ItemGroupId = null) : IRequest<ExecutiveDashboardSummaryDto>, ICompanyScopedRequest;

public partial class GetExecutiveDashboardSummaryQueryHandler : IRequestHandler<GetExecutiveDashboardSummaryQuery, ExecutiveDashboardSummaryDto>
{
    private readonly IApplicationDbContext _db;

    public GetExecutiveDashboardSummaryQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Sales, purchases, units and gross profit of the posted vouchers for the day, week, month and
    /// financial year of the as-of date, each beside its previous period. Credit and debit notes
    /// count as negative sales and purchases; COGS is the quantity sold at the voucher-time cost.
    /// </summary>
    public async Task<ExecutiveDashboardSummaryDto> Handle(GetExecutiveDashboardSummaryQuery request, CancellationToken cancellationToken)
    {
        var company = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => new { c.Name, c.CurrentFinancialYearFrom })
            .FirstOrDefaultAsync(cancellationToken);
        var today = request.AsOfDate ?? BusinessClock.Today;
        // A missing company or a default financial-year value falls back to 1 April of the as-of
        // year. GetFinancialYearRange uses only the month of this value.
        var fyStart = company?.CurrentFinancialYearFrom is { } cfy && cfy != default ? cfy : new DateOnly(today.Year, 4, 1);

        // Weeks start on Monday. DayOfWeek is 0 for Sunday, so (dow + 6) % 7 counts the days since
        // Monday. For example, Sunday gives 6 and Wednesday (3) gives 2.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        // The order matters: the metrics are passed by position as m[0]..m[7]. Each current range
        // is followed by its previous one, for day, week, month and financial year.
        var periods = new (DateOnly From, DateOnly To)[]
        {
            (today, today),
            (today.AddDays(-1), today.AddDays(-1)),
            (weekStart, today),
            (weekStart.AddDays(-7), weekStart.AddDays(-1)),
            (monthStart, today),
            (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            GetFinancialYearRange(today, fyStart, isPreviousYear: false),
            GetFinancialYearRange(today, fyStart, isPreviousYear: true),
        };
        // The current financial year starts on or before today's month start, so the previous
        // year's start is always the earliest date. That makes the single query span more than a
        // full year of lines.
        var minDate = periods.Min(p => p.From);
        // Holds one mutable accumulator per range, at the same index as its range.
        var accumulators = periods.Select(_ => new PeriodAccumulator()).ToArray();

        // Optional item-group scope (the group and its sub-groups).
        HashSet<Guid>? scopedGroupIds = null;
        string? itemGroupName = null;
        if (request.ItemGroupId is { } itemGroupId)
        {
            var stockGroups = await _db.StockItemGroups.AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);
            itemGroupName = stockGroups.FirstOrDefault(g => g.Id == itemGroupId)?.Name;
            // The subtree is resolved in memory from the full list of the company's groups.
            scopedGroupIds = GroupHierarchyHelper.StockGroupAndDescendants(stockGroups, itemGroupId);
        }

        // Returns one row per item line across all item groups. The group filter runs in memory
        // afterwards.
        var lines = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                && v.Status == VoucherStatus.Posted
                && v.VoucherDate >= minDate && v.VoucherDate <= today
                && (v.VoucherType.Category == VoucherCategory.Sales
                    || v.VoucherType.Category == VoucherCategory.PosInvoice
                    || v.VoucherType.Category == VoucherCategory.CreditNote
                    || v.VoucherType.Category == VoucherCategory.Purchase
                    || v.VoucherType.Category == VoucherCategory.DebitNote))
            .SelectMany(v => v.ItemLines.Select(il => new
            {
                VoucherId = v.Id,
                v.VoucherDate,
                v.VoucherType.Category,
                il.StockItemId,
                il.StockItem.ItemGroupId,
                il.Quantity,
                il.Amount
            }))
            .ToListAsync(cancellationToken);
        // Once a scope is set, lines whose item has no group are dropped.
        if (scopedGroupIds is not null)
            lines = lines.Where(l => l.ItemGroupId.HasValue && scopedGroupIds.Contains(l.ItemGroupId.Value)).ToList();

        var itemIds = lines.Select(l => l.StockItemId).ToHashSet();
        var items = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId && itemIds.Contains(s.Id))
            .ToListAsync(cancellationToken);
        // Only sales, POS and credit-note vouchers need cost rates, because COGS is only updated
        // for those categories.
        var saleVoucherIds = lines
            .Where(l => l.Category is VoucherCategory.Sales or VoucherCategory.PosInvoice or VoucherCategory.CreditNote)
            .Select(l => l.VoucherId).ToHashSet();
        // Rates are keyed by (item, voucher), so the same item can carry a different cost on each
        // sale voucher.
        var costRates = await StockValuationCalculator.GetCostRatesAtVouchersAsync(
            _db, request.CompanyId, items, saleVoucherIds, cancellationToken);
        // Uses the opening stock rate when it is positive, and the purchase rate otherwise. An
        // item missing from this map yields a cost of 0.
        var fallbackRate = items.ToDictionary(s => s.Id, s => s.OpeningStockRate > 0 ? s.OpeningStockRate : s.PurchaseRate);

        foreach (var l in lines)
        {
            // For example, 5 units at a voucher rate of 12.40 gives a cost of 62.00. Purchase
            // lines also compute a cost, but the switch ignores it.
            var cost = l.Quantity * (costRates.TryGetValue((l.StockItemId, l.VoucherId), out var rate)
                ? rate : fallbackRate.GetValueOrDefault(l.StockItemId));
            for (var i = 0; i < periods.Length; i++)
            {
                // Periods overlap, so one line can count in several of them.
                if (l.VoucherDate < periods[i].From || l.VoucherDate > periods[i].To) continue;
                var acc = accumulators[i];
                // Credit notes reverse sales, units and COGS. Debit notes reverse purchases. No
                // other category gets past the query filter.
                switch (l.Category)
                {
                    case VoucherCategory.Sales:
                    case VoucherCategory.PosInvoice:
                        acc.Sales += l.Amount; acc.SalesUnits += l.Quantity; acc.Cogs += cost;
                        break;
                    case VoucherCategory.CreditNote:
                        acc.Sales -= l.Amount; acc.SalesUnits -= l.Quantity; acc.Cogs -= cost;
                        break;
                    case VoucherCategory.Purchase:
                        acc.Purchase += l.Amount; acc.PurchaseUnits += l.Quantity;
                        break;
                    case VoucherCategory.DebitNote:
                        acc.Purchase -= l.Amount; acc.PurchaseUnits -= l.Quantity;
                        break;
                }
            }
        }

        var m = accumulators.Select(ToMetrics).ToArray();
        return new ExecutiveDashboardSummaryDto(
            company?.Name ?? string.Empty,
            DateTime.UtcNow,
            m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7],
            itemGroupName);
    }

    /// <summary>
    /// Only the month of the company start is used, and only when its day is 1; otherwise April
    /// applies. For example, with a start of 1 Jan and a reference date of 15 Mar 2025, the current
    /// range is 1 Jan 2025–15 Mar 2025 and the previous range is 1 Jan 2024–31 Dec 2024.
    /// </summary>
    private static (DateOnly Start, DateOnly End) GetFinancialYearRange(DateOnly referenceDate, DateOnly companyFyStart, bool isPreviousYear)
    {
        // Backward compatible: use company FY start month and day
        int startMonth = (companyFyStart.Month != 4 && companyFyStart.Day == 1) ? companyFyStart.Month : 4;
        int startDay = 1; // Force 1st of month for consistency

        int startYear = referenceDate.Month >= startMonth ? referenceDate.Year : referenceDate.Year - 1;
        if (isPreviousYear) startYear--;

        var start = new DateOnly(startYear, startMonth, startDay);
        // The current year runs only up to the reference date. The previous year ends the day
        // before the current start.
        var end = isPreviousYear ? start.AddYears(1).AddDays(-1) : referenceDate;

        return (start, end);
    }

    /// <summary>
    /// Margin is computed from unrounded gross and sales, and zero sales gives a margin of 0. For
    /// example, sales 1000 and COGS 750 give gross 250 and a margin of 25.00.
    /// </summary>
    private static PeriodMetricsDto ToMetrics(PeriodAccumulator acc)
    {
        var gross = acc.Sales - acc.Cogs;
        var margin = acc.Sales != 0m ? Math.Round((gross / acc.Sales) * 100m, 2, MidpointRounding.AwayFromZero) : 0m;

        return new PeriodMetricsDto(
            Math.Round(acc.Sales, 2, MidpointRounding.AwayFromZero),
            Math.Round(acc.Purchase, 2, MidpointRounding.AwayFromZero),
            Math.Round(gross, 2, MidpointRounding.AwayFromZero),
            margin,
            Math.Round(acc.SalesUnits, 2, MidpointRounding.AwayFromZero),
            Math.Round(acc.PurchaseUnits, 2, MidpointRounding.AwayFromZero)
        );
    }

    /// <summary>
    /// This is a class, not a struct, so the local acc in the loop updates the shared array element
    /// rather than a copy.
    /// </summary>
    private sealed class PeriodAccumulator
    {
        public decimal Sales;
        public decimal Purchase;
        public decimal SalesUnits;
        public decimal PurchaseUnits;
        public decimal Cogs;
    }
}
