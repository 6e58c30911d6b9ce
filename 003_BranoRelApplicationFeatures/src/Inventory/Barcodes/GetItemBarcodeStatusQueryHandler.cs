/*
 * Reports an item's stored barcode and whether BarcodeIssuer records that code as issued to this
 * same item. The item is read without tracking and matched on both its id and the company, so an
 * item belonging to another company yields no barcode.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Barcodes;

public record GetItemBarcodeStatusQuery(Guid CompanyId, Guid StockItemId) : IRequest<ItemBarcodeStatusDto>, ICompanyScopedRequest;

public class GetItemBarcodeStatusQueryHandler : IRequestHandler<GetItemBarcodeStatusQuery, ItemBarcodeStatusDto>
{
    private readonly IApplicationDbContext _db;

    public GetItemBarcodeStatusQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<ItemBarcodeStatusDto> Handle(GetItemBarcodeStatusQuery request, CancellationToken ct)
    {
        var barcode = await _db.StockItems.AsNoTracking()
            .Where(s => s.Id == request.StockItemId && s.CompanyId == request.CompanyId)
            .Select(s => s.Barcode)
            .FirstOrDefaultAsync(ct);

        // A missing item, a null barcode or a whitespace-only barcode all return (null, false)
        // without consulting the issued records.
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return new ItemBarcodeStatusDto(null, false);
        }

        var isIssued = await BarcodeIssuer.IsIssuedToItemAsync(_db, request.CompanyId, barcode, request.StockItemId, ct);
        return new ItemBarcodeStatusDto(barcode, isIssued);
    }
}
