using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Returns null rather than throwing whenever the voucher has nothing to show.
/// </summary>
public class GetVoucherItemProfitabilityQueryHandler
    : IRequestHandler<GetVoucherItemProfitabilityQuery, VoucherItemProfitabilityDto?>
{
    private readonly IApplicationDbContext _db;

    public GetVoucherItemProfitabilityQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<VoucherItemProfitabilityDto?> Handle(
        GetVoucherItemProfitabilityQuery request,
        CancellationToken cancellationToken)
    {
        // Only Sales-family vouchers carry the "Sales Profitability" tab.
        var voucher = await _db.Vouchers
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.ItemLines)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId
                                   && v.CompanyId == request.CompanyId, cancellationToken);

        // A voucher not found for this company and one without a loaded type are both answered
        // with null.
        if (voucher?.VoucherType == null) return null;

        var category = voucher.VoucherType.Category;
        var isSalesFamily = category is VoucherCategory.Sales or VoucherCategory.DeliveryNote;
        if (!isSalesFamily) return null;

        // No items → nothing to report on.
        if (voucher.ItemLines.Count == 0) return null;

        // Distinct keeps each item once even when it sits on several lines, so the costing scope
        // and stock lookup stay minimal.
        var itemIds = voucher.ItemLines
            .Select(l => l.StockItemId)
            .Distinct()
            .ToList();

        // Run the costing computation for the items referenced on this voucher,
        // "as of" the voucher's own date so the result reflects how the numbers
        // were known at that date.
        //
        // Issue cost basis and production cost basis are company-wide rules
        // (see MarginCostingOptions), so Sales Profitability uses the same
        // tenant cost the rest of the reports show.
        var costing = await MarginCostingOptions.ForCompanyAsync(_db, request.CompanyId, cancellationToken);

        // Only the items on this voucher are ever displayed, so the movement
        // ledger is scoped to them — not the whole catalogue.
        var fifoByItem = await StockCostingCalculator.ComputeAsync(
            _db, request.CompanyId, voucher.VoucherDate, cancellationToken, itemIds, costing);

        var itemsById = await _db.StockItems
            .AsNoTracking()
            .Include(s => s.Unit)
            .Where(s => itemIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        // For each item that appears on this voucher, slice out the cogs events
        // that came from THIS voucher and surface each one as a row.
        var lines = new List<VoucherItemProfitabilityLineDto>();
        foreach (var (itemId, fifo) in fifoByItem)
        {
            // Costing runs over every movement of these items up to the voucher date, so only
            // events whose VoucherId is this voucher belong here; one item can yield several rows.
            foreach (var e in fifo.CogsEvents.Where(e => e.VoucherId == request.VoucherId))
            {
                // An item missing from the lookup still gets a row, shown as "(unknown item)" with
                // no unit.
                itemsById.TryGetValue(itemId, out var item);
                var profit = e.SalesValue - e.Cogs;
                var sources = (e.Sources ?? Array.Empty<CostSource>())
                    .Select(s => new CostSourceLineDto(
                        s.SourceVoucherId,
                        s.SourceDate,
                        s.SourceVoucherNumber,
                        s.SourceCategory,
                        s.Quantity,
                        s.Rate,
                        s.Amount,
                        s.SourceTypeName,
                        s.Note))
                    .ToList();
                lines.Add(new VoucherItemProfitabilityLineDto(
                    StockItemId: itemId,
                    ItemName: item?.Name ?? "(unknown item)",
                    UnitSymbol: item?.Unit?.Symbol,
                    Quantity: e.Quantity,
                    Rate: e.Quantity == 0 ? 0 : Math.Round(e.SalesValue / e.Quantity, 4, MidpointRounding.AwayFromZero),
                    SalesValue: e.SalesValue,
                    Cogs: e.Cogs,
                    GrossProfit: profit,
                    // Margin is a simple ratio: profit / selling value, ×100.
                    // Zero when there is no sales value (avoids division by zero).
                    GrossProfitPercent: e.SalesValue == 0
                        ? 0
                        : Math.Round(profit / e.SalesValue * 100m, 2, MidpointRounding.AwayFromZero),
                    CostSources: sources));
            }
        }

        // Null here, like every early return above, means no profitability view for this voucher:
        // wrong company or category, no item lines, or no COGS event tagged with this voucher.
        if (lines.Count == 0) return null; // no COGS for any item — fallback to voucher view

        // Sort by gross profit ascending so the user can immediately see which
        // item lost the most money on this voucher and which one made the best
        // return.
        lines = lines.OrderBy(l => l.GrossProfit).ToList();

        // Totals are summed from the unrounded event values, so grand gross profit is exact even
        // where a row's rate or margin is rounded.
        var totalSales = lines.Sum(l => l.SalesValue);
        var totalCogs = lines.Sum(l => l.Cogs);
        // The method name and summary come from the same company options used for the costing, so
        // the labels match the figures.
        var methodInfo = MarginCostingInfo.Build(costing.Method, costing.ProductionCost);
        return new VoucherItemProfitabilityDto(
            VoucherId: request.VoucherId,
            Lines: lines,
            TotalSalesValue: totalSales,
            TotalCogs: totalCogs,
            TotalGrossProfit: totalSales - totalCogs,
            CostMethod: methodInfo.MethodName,
            CostMethodDescription: methodInfo.Summary);
    }
}
