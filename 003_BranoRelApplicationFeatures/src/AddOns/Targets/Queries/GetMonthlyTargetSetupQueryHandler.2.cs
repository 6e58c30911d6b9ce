using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.AddOns.Targets.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.AddOns.Targets.Queries;

public partial class GetMonthlyTargetSetupQueryHandler : IRequestHandler<GetMonthlyTargetSetupQuery, MonthlyTargetSetupDto>
{
    /// <summary>
    /// Totals one item or item group over two inclusive date windows; only movements whose
    /// StockItemId is in itemIds count, and an empty set or empty movements yields all zeros except
    /// the fixed 25 estimate rates.
    /// </summary>
    private static HistoricalItemDataDto ComputeHistorical(
        string categoryName,
        Guid? stockItemId,
        Guid? stockItemGroupId,
        HashSet<Guid> itemIds,
        IEnumerable<dynamic> movements,
        DateOnly lyStart, DateOnly lyEnd,
        DateOnly lmStart, DateOnly lmEnd)
    {
        var lyBilled = movements.Where(m => itemIds.Contains(m.StockItemId) && m.VoucherDate >= lyStart && m.VoucherDate <= lyEnd && (m.Category == VoucherCategory.Sales || m.Category == VoucherCategory.DeliveryNote)).ToList();
        // Only inward ReceiptNote and StockJournal rows count as received; outward ones of either
        // category are left out.
        var lyReceived = movements.Where(m => itemIds.Contains(m.StockItemId) && m.VoucherDate >= lyStart && m.VoucherDate <= lyEnd && ((m.Category == VoucherCategory.ReceiptNote && m.IsInward) || (m.Category == VoucherCategory.StockJournal && m.IsInward))).ToList();
        var lmBilled = movements.Where(m => itemIds.Contains(m.StockItemId) && m.VoucherDate >= lmStart && m.VoucherDate <= lmEnd && (m.Category == VoucherCategory.Sales || m.Category == VoucherCategory.DeliveryNote)).ToList();
        var lmReceived = movements.Where(m => itemIds.Contains(m.StockItemId) && m.VoucherDate >= lmStart && m.VoucherDate <= lmEnd && ((m.Category == VoucherCategory.ReceiptNote && m.IsInward) || (m.Category == VoucherCategory.StockJournal && m.IsInward))).ToList();

        // Values are dynamic, so each is cast to decimal before summing to keep the Sum overload
        // and the arithmetic in decimal.
        var lyBilledQty = lyBilled.Sum(s => (decimal)s.Quantity);
        var lyBilledAmt = lyBilled.Sum(s => (decimal)s.Amount);
        // Rate is value per unit, guarded against division by zero; 1000 over 3 units gives
        // 333.33.
        var lyFillRate = lyBilledQty > 0 ? Math.Round(lyBilledAmt / lyBilledQty, 2, MidpointRounding.AwayFromZero) : 0;

        var lyEstDrr = 25m;
        // Estimate is 25% of billed value: 1234.50 gives 308.625, rounded away from zero to
        // 308.63.
        var lyEstAmt = Math.Round(lyBilledAmt * (lyEstDrr / 100m), 2, MidpointRounding.AwayFromZero);
        var lyReceivedQty = lyReceived.Sum(p => (decimal)p.Quantity);

        var lmBilledQty = lmBilled.Sum(s => (decimal)s.Quantity);
        var lmBilledAmt = lmBilled.Sum(s => (decimal)s.Amount);
        var lmFillRate = lmBilledQty > 0 ? Math.Round(lmBilledAmt / lmBilledQty, 2, MidpointRounding.AwayFromZero) : 0;

        var lmEstDrr = 25m;
        var lmEstAmt = Math.Round(lmBilledAmt * (lmEstDrr / 100m), 2, MidpointRounding.AwayFromZero);
        var lmReceivedQty = lmReceived.Sum(p => (decimal)p.Quantity);

        return new HistoricalItemDataDto(
            categoryName, stockItemId, stockItemGroupId,
            lyBilledQty, lyFillRate, lyBilledAmt,
            lyEstDrr, lyEstAmt,
            lmBilledQty, lmFillRate, lmBilledAmt,
            lmEstDrr, lmEstAmt,
            lyReceivedQty,
            lmReceivedQty);
    }
}
