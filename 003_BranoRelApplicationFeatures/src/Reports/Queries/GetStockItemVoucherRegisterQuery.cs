/*
 * Builds a per-voucher register for one stock item over a date window, adding FIFO cost and gross
 * profit to the vouchers that the costing pass reports events for. The handler first loads the
 * item, throwing NotFoundException if it is missing or belongs to another company. It then runs
 * StockCostingCalculator up to ToDate for that item alone and groups its in-window cost events by
 * voucher. Next it loads posted vouchers of the listed categories that carry a line for the item,
 * ordered by date and number, and turns each into a row. The cost and profit totals sum only rows
 * that received FIFO figures.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetStockItemVouchersQuery(
    Guid CompanyId,
    Guid StockItemId,
    DateOnly FromDate,
    DateOnly ToDate) : IRequest<StockItemVouchersDto>, ICompanyScopedRequest;

public class GetStockItemVouchersQueryHandler : IRequestHandler<GetStockItemVouchersQuery, StockItemVouchersDto>
{
    private readonly IApplicationDbContext _db;

    public GetStockItemVouchersQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Vouchers of any other category are left out even when they carry the item.
    /// </summary>
    private static readonly VoucherCategory[] RelevantCategories =
    {
        VoucherCategory.Purchase, VoucherCategory.Sales, VoucherCategory.Receipt,
        VoucherCategory.Payment, VoucherCategory.ManufacturingJournal
    };

    public async Task<StockItemVouchersDto> Handle(GetStockItemVouchersQuery request, CancellationToken cancellationToken)
    {
        var item = await _db.StockItems.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.StockItemId && s.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(StockItem), request.StockItemId);

        // Per-voucher cost/profit comes from the shared FIFO pass as of the period end,
        // restricted to the events dated inside the queried window.
        var fifo = await StockCostingCalculator.ComputeAsync(_db, request.CompanyId, request.ToDate,
            cancellationToken, stockItemIds: new[] { request.StockItemId });
        // Sums sales value and cost per voucher over events dated inside the window; e.g. events
        // of 100/60 and 50/40 on one voucher give (150, 100). If the calculator returns nothing
        // for the item, the map is empty and every row falls back to line amounts.
        var gpByVoucherId = fifo.TryGetValue(request.StockItemId, out var gpResult)
            ? gpResult.CogsEvents
                .Where(e => e.VoucherDate >= request.FromDate && e.VoucherDate <= request.ToDate)
                .GroupBy(e => e.VoucherId)
                .ToDictionary(g => g.Key, g => (salesValue: g.Sum(e => e.SalesValue), cogs: g.Sum(e => e.Cogs)))
            : new Dictionary<Guid, (decimal salesValue, decimal cogs)>();

        var vouchers = await _db.Vouchers.AsNoTracking().AsSplitQuery()
            .Include(v => v.Lines).ThenInclude(l => l.Ledger)
            .Include(v => v.ItemLines)
            .Include(v => v.VoucherType)
            .Where(v => v.CompanyId == request.CompanyId
                && v.Status == VoucherStatus.Posted
                && v.VoucherDate >= request.FromDate && v.VoucherDate <= request.ToDate
                && v.VoucherType != null && RelevantCategories.Contains(v.VoucherType!.Category)
                && v.ItemLines.Any(il => il.StockItemId == request.StockItemId))
            .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber)
            .ToListAsync(cancellationToken);

        var rows = new List<VoucherRegisterLineDto>();
        foreach (var voucher in vouchers)
        {
            // Counterparty line: the first credit line for sales and the first debit line
            // otherwise; when none matches, the row's ledger name is null.
            var line = voucher.Lines.FirstOrDefault(l =>
                voucher.VoucherType!.Category == VoucherCategory.Sales
                    ? l.Side == BalanceType.Credit
                    : l.Side == BalanceType.Debit);

            // Voucher value for this item. FIFO for sales (matching the register); direct sum otherwise.
            decimal rawAmount; decimal? cogs = null; decimal? grossProfit = null; decimal? gpPercent = null;
            if (gpByVoucherId.TryGetValue(voucher.Id, out var gp))
            {
                rawAmount = Math.Round(gp.salesValue, 2, MidpointRounding.AwayFromZero);
                cogs = Math.Round(gp.cogs, 2, MidpointRounding.AwayFromZero);
                var gpAmt = gp.salesValue - gp.cogs;
                grossProfit = Math.Round(gpAmt, 2, MidpointRounding.AwayFromZero);
                // Uses unrounded values: sales 150 and cost 100 give 50 / 150 * 100 = 33.33. Zero
                // sales yields 0 instead of dividing by zero.
                gpPercent = gp.salesValue == 0m ? 0m : Math.Round(gpAmt / gp.salesValue * 100m, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                // Non-FIFO vouchers keep null cost figures, and their amount falls back to
                // Quantity * Rate when Amount is not positive; e.g. Amount 0, 4 * 12.5 gives 50.
                rawAmount = Math.Round(voucher.ItemLines
                    .Where(il => il.StockItemId == request.StockItemId)
                    .Sum(il => il.Amount > 0 ? il.Amount : il.Quantity * il.Rate), 2, MidpointRounding.AwayFromZero);
            }

            rows.Add(new VoucherRegisterLineDto(
                voucher.Id, voucher.VoucherDate, voucher.VoucherNumber, line?.Ledger?.Name, voucher.Narration,
                rawAmount, cogs, grossProfit, gpPercent));
        }

        // Sales-only totals (match the report footer + Total row).
        var salesRows = rows.Where(l => l.Cogs.HasValue).ToList();
        decimal? totalCogs = null, totalGP = null, totalGPPct = null;
        // With no FIFO rows, all three totals stay null.
        if (salesRows.Count > 0)
        {
            var sales = salesRows.Sum(l => l.Amount);
            totalCogs = salesRows.Sum(l => l.Cogs!.Value);
            totalGP = salesRows.Sum(l => l.GrossProfit!.Value);
            // The percentage is recomputed from the summed rounded row values, not averaged from
            // the row percentages.
            totalGPPct = sales == 0m ? 0m : Math.Round(totalGP!.Value / sales * 100m, 2, MidpointRounding.AwayFromZero);
        }

        // The amount total covers every row, including non-FIFO ones, while the cost totals cover
        // only FIFO rows.
        return new StockItemVouchersDto(
            request.FromDate, request.ToDate, request.StockItemId, item.Name,
            rows, rows.Sum(r => r.Amount),
            totalCogs, totalGP, totalGPPct);
    }
}
