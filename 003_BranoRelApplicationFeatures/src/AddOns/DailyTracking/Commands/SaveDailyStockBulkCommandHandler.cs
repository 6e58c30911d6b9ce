/*
 * Saves one day's stock sheet for a company by checking that every item belongs to it, updating
 * rows already stored for that date and inserting the rest. It commits once, then returns the
 * sheet read back through GetDailyTrackingSheetQuery.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Application.Features.AddOns.DailyTracking.Dtos;
using BranoRel.Application.Features.AddOns.DailyTracking.Queries;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Commands;

public class SaveDailyStockBulkCommandHandler : IRequestHandler<SaveDailyStockBulkCommand, DailyStockSheetDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;
    public SaveDailyStockBulkCommandHandler(IApplicationDbContext db, IMediator mediator) { _db = db; _mediator = mediator; }

    public async Task<DailyStockSheetDto> Handle(SaveDailyStockBulkCommand request, CancellationToken cancellationToken)
    {
        // This runs before any row is loaded, so a deleted or foreign item stops the whole save
        // with a validation error and nothing is written.
        await DailyTrackingItemGuard.EnsureItemsBelongAsync(_db, request.CompanyId, request.Items.Select(i => i.StockItemId), cancellationToken);

        // The rows are keyed by item for the one requested date, so each input item matches at
        // most one stored row.
        var existing = (await _db.AddOnDailyStocks.Where(d => d.CompanyId == request.CompanyId && d.Date == request.Date).ToListAsync(cancellationToken))
            .ToDictionary(d => d.StockItemId);

        foreach (var item in request.Items)
        {
            if (existing.TryGetValue(item.StockItemId, out var row))
            {
                // A null AvgRate keeps the stored rate; for example, a stored 12.5 with a null
                // input stays 12.5.
                var avg = item.AvgRate ?? row.AvgRate;
                row.UpdateStock(item.StockQuantity, item.OrderedQuantity, avg, item.Notes);
            }
            else
            {
                // With no rate sent, a new row starts at 0.
                var entity = new AddOnDailyStock(
                    request.CompanyId, request.Date, item.StockItemId,
                    item.StockQuantity, item.OrderedQuantity, item.AvgRate ?? 0m, item.Notes);
                _db.AddOnDailyStocks.Add(entity);
            }
        }

        await _db.SaveChangesAsync(cancellationToken);
        // Rebuilding the sheet after the commit makes the response show the persisted values.
        return await _mediator.Send(new GetDailyTrackingSheetQuery(request.CompanyId, request.Date, null, false), cancellationToken);
    }
}
