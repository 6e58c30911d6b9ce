/*
 * Turns a request for a new barcode into one call to BarcodeIssuer.IssueAsync, passing the company
 * and the optional item group and stock category, and returns only the issued code's text in an
 * IssuedBarcodeDto.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Inventory.Barcodes;

public record GenerateBarcodeCommand(Guid CompanyId, Guid? ItemGroupId, Guid? StockCategoryId = null)
    : IRequest<IssuedBarcodeDto>, ICompanyScopedRequest;

public class GenerateBarcodeCommandHandler : IRequestHandler<GenerateBarcodeCommand, IssuedBarcodeDto>
{
    private readonly IApplicationDbContext _db;

    public GenerateBarcodeCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IssuedBarcodeDto> Handle(GenerateBarcodeCommand request, CancellationToken ct)
    {
        var code = await BarcodeIssuer.IssueAsync(_db, request.CompanyId, request.ItemGroupId, request.StockCategoryId, ct);
        return new IssuedBarcodeDto(code.Code);
    }
}
