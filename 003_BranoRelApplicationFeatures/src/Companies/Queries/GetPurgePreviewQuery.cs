/*
 * Builds a read-only preview of what a purge before a cut-off date would cover for one company.
 * The handler confirms the company exists and fetches its vouchers dated before the cut-off as
 * small projections. It then summarises them in memory and counts the company's ledgers and stock
 * items. Every query is a no-tracking read.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Queries;

public class GetPurgePreviewQueryHandler : IRequestHandler<GetPurgePreviewQuery, PurgePreviewDto>
{
    private readonly IApplicationDbContext _db;

    public GetPurgePreviewQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<PurgePreviewDto> Handle(GetPurgePreviewQuery request, CancellationToken cancellationToken)
    {
        // A missing company ends the request with NotFoundException before any voucher, ledger or
        // stock query runs.
        var company = await _db.Companies.AsNoTracking()
                          .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
                      ?? throw new NotFoundException("Company", request.CompanyId);

        // The comparison is strict, so a voucher dated exactly on the cut-off is left out; a
        // voucher with no type is reported under "Other".
        var vouchers = await _db.Vouchers.AsNoTracking()
                           .Include(v => v.VoucherType)
                           .Where(v => v.CompanyId == request.CompanyId &&
                                       v.VoucherDate < request.CutOffDate)
                           .Select(v => new
                           {
                               v.Id,
                               v.VoucherDate,
                               TypeName = v.VoucherType != null ? v.VoucherType.Name : "Other"
                           })
                           .ToListAsync(cancellationToken);

        // Grouping runs in memory after ToListAsync; e.g. three Sales vouchers and one untyped
        // voucher give {Sales: 3, Other: 1}.
        var byType = vouchers
            .GroupBy(v => v.TypeName)
            .ToDictionary(g => g.Key, g => g.Count());

        // Min and Max throw on an empty sequence, so both dates stay null when no voucher precedes
        // the cut-off.
        var earliest = vouchers.Count > 0 ? vouchers.Min(v => v.VoucherDate) : (DateOnly?)null;
        var latest   = vouchers.Count > 0 ? vouchers.Max(v => v.VoucherDate) : (DateOnly?)null;

        // Unlike the vouchers, the ledger and stock item counts cover the whole company with no
        // cut-off filter.
        var ledgers = await _db.Ledgers.AsNoTracking()
                          .CountAsync(l => l.CompanyId == request.CompanyId, cancellationToken);

        var items = await _db.StockItems.AsNoTracking()
                        .CountAsync(s => s.CompanyId == request.CompanyId, cancellationToken);

        return new PurgePreviewDto(
            company.Id,
            company.Name,
            request.CutOffDate,
            vouchers.Count,
            earliest,
            latest,
            byType,
            ledgers,
            items);
    }
}
