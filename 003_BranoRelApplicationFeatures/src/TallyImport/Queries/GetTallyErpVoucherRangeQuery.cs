/*
 * Returns the earliest and latest voucher dates and the number of vouchers for one company,
 * excluding cancelled vouchers. If the company has no such vouchers, both dates are null and the
 * count is zero.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Queries;

public record GetTallyErpVoucherRangeQuery(Guid CompanyId) : IRequest<TallyErpVoucherRangeDto>, ICompanyScopedRequest;

public class GetTallyErpVoucherRangeQueryHandler : IRequestHandler<GetTallyErpVoucherRangeQuery, TallyErpVoucherRangeDto>
{
    private readonly IApplicationDbContext _db;

    public GetTallyErpVoucherRangeQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<TallyErpVoucherRangeDto> Handle(GetTallyErpVoucherRangeQuery request, CancellationToken ct)
    {
        // Every matching date is loaded into memory, and the minimum, maximum and count are then
        // computed on the client from that list.
        var dates = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status != BranoRel.Domain.Enums.VoucherStatus.Cancelled)
            .Select(v => v.VoucherDate)
            .ToListAsync(ct);

        // This guard is needed because Min and Max on an empty list throw
        // InvalidOperationException.
        if (dates.Count == 0)
            return new TallyErpVoucherRangeDto(null, null, 0);

        return new TallyErpVoucherRangeDto(dates.Min(), dates.Max(), dates.Count);
    }
}
