/*
 * Builds a voucher listing for one stock item and one supplier ledger over a date range. The
 * handler first confirms that both the item and the ledger belong to the requesting company. It
 * then takes the item's supplier-attributed purchase lines, keeps only those for the requested
 * ledger, and sorts them by date and then voucher number. Values are rounded to two places only
 * when the output is built.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetKeyMaterialSupplierVouchersQuery(
    Guid CompanyId,
    Guid StockItemId,
    Guid SupplierLedgerId,
    DateOnly FromDate,
    DateOnly ToDate)
    : IRequest<KeyMaterialSupplierVouchersDto>, ICompanyScopedRequest;

public class GetKeyMaterialSupplierVouchersQueryHandler : IRequestHandler<GetKeyMaterialSupplierVouchersQuery, KeyMaterialSupplierVouchersDto>
{
    private readonly IApplicationDbContext _db;

    public GetKeyMaterialSupplierVouchersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<KeyMaterialSupplierVouchersDto> Handle(GetKeyMaterialSupplierVouchersQuery request, CancellationToken cancellationToken)
    {
        // Both lookups match on CompanyId as well as Id, so an id from another company raises
        // NotFoundException instead of returning that company's data.
        var item = await _db.StockItems
            .AsNoTracking()
            .Include(s => s.Unit)
            .FirstOrDefaultAsync(s => s.Id == request.StockItemId && s.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Inventory.StockItem), request.StockItemId);

        var supplierLedger = await _db.Ledgers
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == request.SupplierLedgerId && l.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Ledger), request.SupplierLedgerId);

        // Only this one stock item is passed in, and the second element of the returned tuple is
        // discarded. Filtering by supplier happens afterwards, in memory.
        var (lines, _) = await KeyMaterialSupplierAttribution.GetAttributedPurchaseLinesAsync(
            _db, request.CompanyId, new[] { request.StockItemId }, request.FromDate, request.ToDate, cancellationToken);

        var filtered = lines
            .Where(l => l.SupplierLedgerId == request.SupplierLedgerId)
            .OrderBy(l => l.VoucherDate)
            .ThenBy(l => l.VoucherNumber)
            .ToList();

        var voucherLines = filtered
            .Select(l => new KeyMaterialSupplierVoucherLineDto(
                l.VoucherId,
                l.VoucherDate,
                l.VoucherNumber,
                l.Narration,
                Math.Round(l.Quantity, 2, MidpointRounding.AwayFromZero),
                Math.Round(l.Rate, 2, MidpointRounding.AwayFromZero),
                Math.Round(l.Amount, 2, MidpointRounding.AwayFromZero)))
            .ToList();

        // Totals are summed from unrounded values so rounding errors do not pile up. For example,
        // three lines of 0.333 total 0.999, shown as 1.00, where summing the rounded lines would
        // give 0.99.
        var totalQuantity = filtered.Sum(l => l.Quantity);
        var totalAmount = filtered.Sum(l => l.Amount);
        // Rate is weighted by quantity: 10 at 5 and 30 at 7 gives (50+210)/40 = 6.5. A total
        // quantity of zero or less yields 0 rather than dividing.
        var wavgRate = totalQuantity > 0m
            ? filtered.Sum(l => l.Rate * l.Quantity) / totalQuantity
            : 0m;

        return new KeyMaterialSupplierVouchersDto(
            request.FromDate,
            request.ToDate,
            item.Id,
            item.Name,
            item.Unit?.Symbol,
            supplierLedger.Id,
            supplierLedger.Name,
            voucherLines,
            Math.Round(totalQuantity, 2, MidpointRounding.AwayFromZero),
            Math.Round(totalAmount, 2, MidpointRounding.AwayFromZero),
            Math.Round(wavgRate, 2, MidpointRounding.AwayFromZero));
    }
}
