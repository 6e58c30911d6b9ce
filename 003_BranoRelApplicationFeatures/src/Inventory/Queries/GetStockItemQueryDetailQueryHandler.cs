/*
 * Builds the detail view for one stock item of one company: its current FIFO valuation, movement
 * rows that are either recent or bounded by dates, average purchase and sale rates, and an
 * optional list filtered by party. Handle loads the item first, then gets the remaining layers
 * from the shared FIFO calculator. It then scans posted vouchers containing the item, newest
 * first, sorting each matching item line into capped lists while summing purchase and sales
 * totals. When both dates are given it also takes a period summary from the stock movement
 * report's loader, and it finally asks the item cost rate resolver for a cost rate.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries;

/// <summary>
/// Returns detail for one <see cref="StockItem"/>:
/// <list type="bullet">
/// <item><description>Default (no date range) — current FIFO layer rate + last 8 inward and outward movements.</description></item>
/// <item><description>With <c>FromDate..ToDate</c> — period report for that window: opening / inward /
/// outward / closing qty + value, profit, and the movement list for the window (capped at 1,000 rows each).</description></item>
/// </list>
/// </summary>
public class GetStockItemQueryDetailQueryHandler : IRequestHandler<GetStockItemQueryDetailQuery, StockItemQueryDto>
{
    /// <summary>
    /// Cap on each list in the default view, used unless both FromDate and ToDate are set.
    /// </summary>
    private const int MaxHistoryRows = 8;
    /// <summary>
    /// Upper cap on each movement list when a period is requested.
    /// </summary>
    public const int MaxPeriodHistoryRows = 1000;

    /// <summary>
    /// The static FIFO calculator, the movement-report loader and the cost rate resolver are all
    /// given this context.
    /// </summary>
    private readonly IApplicationDbContext _db;
    public GetStockItemQueryDetailQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// The FIFO valuation is always taken as of today, whatever FromDate and ToDate are; only the
    /// voucher scan, the averages and the period summary follow the dates.
    /// </summary>
    public async Task<StockItemQueryDto> Handle(GetStockItemQueryDetailQuery request, CancellationToken cancellationToken)
    {
        // The item is matched on both id and company, so an id belonging to another company throws
        // NotFoundException just like a missing one.
        var item = await _db.StockItems.AsNoTracking()
            .Include(s => s.Unit)
            .FirstOrDefaultAsync(s => s.Id == request.StockItemId && s.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(StockItem), request.StockItemId);

        // Compute current FIFO layer state via the shared chain-based calculator
        // (Features.Reports.Common.StockCostingCalculator).
        var fifoMap = await StockCostingCalculator.ComputeAsync(
            _db, request.CompanyId,
            BusinessClock.Today,
            cancellationToken,
            stockItemIds: new[] { request.StockItemId });

        // If the item has no entry in the calculator's map, the list is empty, so quantity, value
        // and rate all come out as zero.
        IReadOnlyList<StockLayerSnapshot> layers = fifoMap.TryGetValue(request.StockItemId, out var fifo)
            ? fifo.RemainingLayers
            : Array.Empty<StockLayerSnapshot>();

        decimal totalQty   = layers.Sum(l => l.Quantity);
        decimal totalValue = layers.Sum(l => l.Value);
        // This is the weighted average of the remaining layers: quantity 10 worth 500 plus
        // quantity 5 worth 300 gives 800 / 15 ≈ 53.33. A total quantity of zero or less gives a
        // rate of 0.
        decimal rate       = totalQty > 0 ? totalValue / totalQty : 0m;

        // Fetch posted vouchers that carry this stock item
        var allItemVouchers  = await _db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.Lines).ThenInclude(l => l.Ledger)
            .Include(v => v.ItemLines)
            .Where(v => v.CompanyId == request.CompanyId
                     && v.Status    == VoucherStatus.Posted
                     && (request.FromDate == null || v.VoucherDate >= request.FromDate)
                     && (request.ToDate   == null || v.VoucherDate <= request.ToDate)
                     && v.ItemLines.Any(il => il.StockItemId == request.StockItemId))
            .OrderByDescending(v => v.VoucherDate)
            .ThenByDescending(v => v.CreatedAtUtc)
            .ToListAsync(cancellationToken);

        // Period-scoping widens the lists to every movement in the window. Default view stays 8.
        bool hasPeriod = request.FromDate != null && request.ToDate != null;
        // Each date bound narrows the voucher query on its own, but the 1,000-row cap needs both.
        // With only FromDate set, the window shrinks while the lists stay at 8 rows.
        int historyCap = hasPeriod ? MaxPeriodHistoryRows : MaxHistoryRows;

        // The lists fill in voucher order, newest date first and then newest creation time, so the
        // caps keep the most recent rows.
        var inwardTransactions = new List<StockTransactionLineDto>();
        var outwardTransactions = new List<StockTransactionLineDto>();
        // Rows of vouchers that belong to the party the view was filtered by.
        var inwardPurchases = new List<StockTransactionLineDto>();

        // Running totals for purchase / sales style vouchers.
        decimal historyInwardQty   = 0m;
        // Unlike the row lists, these sums are never capped and cover every fetched voucher.
        // Stock-movement vouchers never add to them.
        decimal historyInwardValue = 0m;
        decimal historyOutwardQty  = 0m;
        decimal historyOutwardValue= 0m;

        foreach (var old in allItemVouchers)
        {
            var category = old.VoucherType?.Category;
            // A voucher with no type or category is skipped here. Receipt counts as an inventory
            // category.
            bool isInventoryVoucher = category.HasValue && category.Value is
                VoucherCategory.Purchase                    or VoucherCategory.Sales
                or VoucherCategory.CreditNote               or VoucherCategory.DebitNote
                or VoucherCategory.ManufacturingJournal     or VoucherCategory.StockJournal
                or VoucherCategory.MaterialIn               or VoucherCategory.MaterialOut
                or VoucherCategory.Receipt;

            if (!isInventoryVoucher) continue;

            // Stock-movement categories take their direction from each item line's IsInward flag
            // rather than from the category, and they carry no party.
            bool isStockMovement = category!.Value is VoucherCategory.ManufacturingJournal
                or VoucherCategory.StockJournal or VoucherCategory.MaterialIn
                or VoucherCategory.MaterialOut;

            // Among the other categories only Purchase and CreditNote are inward, so Sales,
            // DebitNote and Receipt count as outward.
            bool isInward = category!.Value is VoucherCategory.Purchase
                or VoucherCategory.CreditNote;

            Guid? partyId = old.PartyLedgerId;

            // The name comes from the line posted to the voucher's party ledger, or else from the
            // line with the largest Amount. With no lines at all, partyName stays null.
            var ledgerLine = partyId.HasValue ? old.Lines.FirstOrDefault(l => l.LedgerId == partyId) : null;
            if (ledgerLine == null) ledgerLine = old.Lines.OrderByDescending(l => l.Amount).FirstOrDefault();

            string partyName = ledgerLine?.Ledger?.Name;
            // For a voucher without a party, the ledger of the chosen line is used as its party
            // id.
            Guid? historyPartyId = isStockMovement ? null : old.PartyLedgerId ?? ledgerLine?.LedgerId;

            // Tag the row when the user filtered the detail view by party.
            bool partyMatch = request.PartyLedgerId.HasValue
                              && request.PartyLedgerId.Value != Guid.Empty
                              && (old.PartyLedgerId == request.PartyLedgerId.Value
                                  || (!old.PartyLedgerId.HasValue
                                      && old.Lines.Any(l => l.LedgerId == request.PartyLedgerId.Value)));

            // A voucher with several lines for this item produces one row per line.
            var itemLines = old.ItemLines.Where(il => il.StockItemId == request.StockItemId);
            foreach (var il in itemLines)
            {
                bool isLineInward = isStockMovement ? il.IsInward : isInward;
                // Totals add absolute quantities and amounts so that signed lines do not cancel
                // each other out. The row itself keeps the stored signed values.
                decimal qty = Math.Abs(il.Quantity);

                if (!isStockMovement)
                {
                    if (isInward)
                    {
                        historyInwardQty += qty;
                        historyInwardValue += Math.Abs(il.Amount);
                    }
                    else
                    {
                        historyOutwardQty += qty;
                        historyOutwardValue += Math.Abs(il.Amount);
                    }
                }

                string transType;
                // For vouchers that are not stock movements, the type column shows the party name,
                // which may be null.
                if (category is VoucherCategory.ManufacturingJournal)
                {
                    transType = il.IsInward ? "Manufacturing Production (IN)" : "Manufacturing Consumption (OUT)";
                }
                else if (category is VoucherCategory.StockJournal)
                {
                    transType = il.IsInward ? "Stock Journal (IN)" : "Stock Journal (OUT)";
                }
                else if (category is VoucherCategory.MaterialIn or VoucherCategory.MaterialOut)
                {
                    transType = il.IsInward ? "Material In" : "Material Out";
                }
                else
                {
                    transType = partyName;
                }

                var stockTransactionLine = new StockTransactionLineDto(
                    old.VoucherDate,
                    old.VoucherNumber,
                    transType,
                    il.Quantity,
                    il.Rate,
                    il.Amount,
                    partyMatch ? request.PartyLedgerId : historyPartyId);

                // The party list takes every matching row that is not a stock movement, inward and
                // outward alike, up to the same cap and independently of the direction lists.
                if (partyMatch && !isStockMovement && inwardPurchases.Count < historyCap)
                {
                    inwardPurchases.Add(stockTransactionLine);
                }

                // The nested checks add a row only to its own direction's list, and only while
                // that list is under the cap. With a cap of 8, a ninth inward row is dropped while
                // outward rows keep filling.
                if (!isLineInward || inwardTransactions.Count < historyCap)
                {
                    if (isLineInward || outwardTransactions.Count < historyCap)
                    {
                        if (isLineInward) inwardTransactions.Add(stockTransactionLine);
                        else outwardTransactions.Add(stockTransactionLine);
                    }
                }
            }
        }

        // Compute Average Cost Rates
        decimal avgInwardRate = historyInwardQty > 0 ? historyInwardValue / historyInwardQty : 0m;
        // For example, 10 units bought for 500 and 4 more for 220 give an inward rate of 720 / 14
        // ≈ 51.43. With no purchases the rate is 0.
        decimal avgOutwardRate = historyOutwardQty > 0 ? historyOutwardValue / historyOutwardQty : 0m;

        // Period summary comes from the same source the Stock Movement report uses.
        StockMovementLineDto? periodLine = null;
        if (hasPeriod)
        {
            // Movement data is loaded up to ToDate for this item only. BuildLines is then given
            // the window, and its first line is taken as this item's summary; if it returns none,
            // every period figure in the result is zero.
            var def = await GetStockMovementQueryHandler.LoadAsync(_db, request.CompanyId,
                request.ToDate!.Value, new[] { request.StockItemId }, null, cancellationToken, null);

            periodLine = GetStockMovementQueryHandler.BuildLines(def,
                request.FromDate!.Value, request.ToDate!.Value).FirstOrDefault();
        }

        // Both lists are already held to historyCap during the scan, and these copies are the ones
        // returned.
        var pagedInward  = inwardTransactions.Take(historyCap).ToList();
        var pagedOutward = outwardTransactions.Take(historyCap).ToList();

        // The resolver receives the raw dates, either of which may be null, so a single bound
        // still reaches it.
        var costRate = await ItemCostRateResolver.ResolveAsync(
            _db, request.CompanyId, item, request.FromDate, request.ToDate, cancellationToken);

        // The party-scoped list is only returned when the view was filtered by party.
        return new StockItemQueryDto(
            item.Id,
            item.Name,
            item.Unit?.Symbol,
            totalQty,
            totalValue,
            rate,
            avgOutwardRate,
            avgInwardRate,
            pagedInward,
            pagedOutward,
            request.PartyLedgerId is { } pid && pid != Guid.Empty ? inwardPurchases : null,
            hasPeriod
                ? new StockItemPeriodMovementDto(
                    periodLine?.OpeningQty ?? 0m,
                    periodLine?.OpeningValue ?? 0m,
                    periodLine?.InwardQty ?? 0m,
                    periodLine?.InwardValue ?? 0m,
                    periodLine?.OutwardQty ?? 0m,
                    periodLine?.OutwardValue ?? 0m,
                    periodLine?.ClosingQty ?? 0m,
                    periodLine?.ClosingValue ?? 0m,
                    periodLine?.ProfitValue ?? 0m,
                    periodLine?.ProfitPercent ?? 0m)
                : null,
            costRate.Rate,
            costRate.Basis,
            costRate.IsManufactured,
            costRate.MaterialCostRate);
    }
}
