using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using FluentValidation;

namespace BranoRel.Application.Features.Inventory.Commands;

/// <summary>
/// Flips an item's "pinned / favorite" flag. This is a dedicated command, so
/// a client can toggle the star without resending the whole item.
/// Company-scoped request that sets or clears the favourite flag on stock item Id. It returns
/// the item as a StockItemDto.
/// </summary>
public record SetStockItemFavoriteCommand(Guid CompanyId, Guid Id, bool IsFavorite)
    : IRequest<StockItemDto>, ICompanyScopedRequest;

/// <summary>
/// Only the favourite flag changes; every other field of the item is left as stored.
/// </summary>
public class SetStockItemFavoriteCommandHandler : IRequestHandler<SetStockItemFavoriteCommand, StockItemDto>
{
    private readonly IApplicationDbContext _db;

    public SetStockItemFavoriteCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<StockItemDto> Handle(SetStockItemFavoriteCommand request, CancellationToken cancellationToken)
    {
        // Lookup is filtered by company as well as id, so an item of another company reports not
        // found rather than being changed.
        var item = await _db.StockItems
                       .Include(s => s.Unit)
                       .Include(s => s.AlternateUnit)
                       .Include(s => s.ItemGroup)
                       .FirstOrDefaultAsync(s => s.Id == request.Id && s.CompanyId == request.CompanyId, cancellationToken)
                   ?? throw new Shared.Exceptions.NotFoundException(nameof(Domain.Entities.Inventory.StockItem), request.Id);

        item.SetIsFavorite(request.IsFavorite);

        // Saving happens before the DTO is built, so a failed save never returns a flag that was
        // not stored.
        await _db.SaveChangesAsync(cancellationToken);

        // Flat DTO; the optional fields not passed here stay at their defaults.
        return new StockItemDto(
            item.Id, item.Name, item.UnitId, item.Unit?.Symbol, item.HsnCode,
            item.GstRatePercent, item.SalesRate, item.PurchaseRate, item.OpeningStockQty,
            item.OpeningStockRate, item.OpeningStockQty, // QuantityOnHand placeholder
            item.IsActive, StockItemAliasHelper.Parse(item.Aliases), item.PartNumber, item.Barcode,
            item.AlternateUnitId, item.AlternateUnit?.Symbol, item.AlternateUnitConversionFactor,
            item.ItemGroupId, item.ItemGroup?.Name, item.IsFavorite,
            Mrp: item.Mrp,
            ReorderLevel: item.ReorderLevel);
    }
}
