using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Stock ageing at <see cref="AsOfDate"/> — the company's remaining FIFO layer quantities and
/// value, re-aged by how many days each layer has been held. Rebuilds the full FIFO ledger
/// and then buckets every unconsumed layer by
/// (<see cref="AsOfDate"/> <c>−</c> ReceivedDate). Only items that currently have remaining
/// stock appear — fully-consumed-historically items are out of scope for ageing. Company-scoped.
/// </summary>
public record GetStockAgeingQuery(Guid CompanyId, DateOnly? AsOfDate)
    : IRequest<StockAgeingDto>, ICompanyScopedRequest;

public class GetStockAgeingQueryHandler : IRequestHandler<GetStockAgeingQuery, StockAgeingDto>
{
    // (Label, MaxDays inclusive). The last bucket is the catch-all.
    private static readonly (string Label, int MaxDays)[] Buckets =
    {
        ("0-30 days", 30),
        ("31-60 days", 60),
        ("61-90 days", 90),
        ("90+ days", int.MaxValue)
    };

    private readonly IApplicationDbContext _db;

    public GetStockAgeingQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<StockAgeingDto> Handle(GetStockAgeingQuery request, CancellationToken cancellationToken)
    {
        // When no date is given, the business clock's today is used, and that resolved date is
        // echoed back in the result.
        var asOfDate = request.AsOfDate ?? BusinessClock.Today;

        // Full FIFO rebuild as of the date.
        var fifoByItem = await StockCostingCalculator.ComputeAsync(_db, request.CompanyId, asOfDate, cancellationToken);

        // Item metadata for display.
        var itemsById = await _db.StockItems
            .AsNoTracking()
            .Include(s => s.Unit)
            .Include(s => s.ItemGroup)
            .Where(s => s.CompanyId == request.CompanyId)
            .ToDictionaryAsync(s => s.Id, cancellationToken);

        var lines = new List<StockAgeingLineDto>();

        foreach (var (itemId, fifo) in fifoByItem)
        {
            // Items with no surviving layers are skipped, so the report lists only stock still on
            // hand.
            if (fifo.RemainingLayers.Count == 0)
                continue;

            // Re-age the surviving layers into buckets, summing both quantity and value.
            var bucketTotals = Buckets.ToDictionary(b => b.Label, _ => (Qty: 0m, Value: 0m));
            foreach (var layer in fifo.RemainingLayers)
            {
                // Age is whole days between the two dates: a layer received 2024-01-01 and read on
                // 2024-01-31 gives 30 and lands in "0-30 days". A layer dated after the as-of date
                // gives a negative age, which also falls in the first bucket.
                var ageDays = asOfDate.DayNumber - layer.ReceivedDate.DayNumber;
                // First works because the bounds rise and the last bucket is int.MaxValue, so
                // every age finds a match. Reordering the array or lowering that last bound would
                // make this throw.
                var label = Buckets.First(b => ageDays <= b.MaxDays).Label;
                var (qty, value) = bucketTotals[label];
                bucketTotals[label] = (qty + layer.Quantity, value + layer.Value);
            }

            // A layer can belong to an item missing from this company's items. It is still
            // reported, with a placeholder name and null unit and group.
            itemsById.TryGetValue(itemId, out var meta);
            var totalQty = fifo.RemainingLayers.Sum(l => l.Quantity);
            var totalValue = fifo.RemainingLayers.Sum(l => l.Value);

            // Buckets are emitted in the array's order, and every bucket appears even when it is
            // zero, so each line matches the header labels.
            lines.Add(new StockAgeingLineDto(
                StockItemId: itemId,
                ItemName: meta?.Name ?? "(unknown item)",
                UnitSymbol: meta?.Unit?.Symbol,
                TotalQuantity: totalQty,
                TotalValue: totalValue,
                Buckets: Buckets.Select(b => new StockAgeingBucketDto(
                    b.Label, bucketTotals[b.Label].Qty, bucketTotals[b.Label].Value)).ToList(),
                ItemGroupId: meta?.ItemGroupId,
                ItemGroupName: meta?.ItemGroup?.Name));
        }

        // Highest-value stock first.
        lines = lines.OrderByDescending(l => l.TotalValue).ToList();

        return new StockAgeingDto(asOfDate, Buckets.Select(b => b.Label).ToList(), lines);
    }
}
