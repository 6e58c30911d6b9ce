using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Queries;

/// <summary>
/// Returns the most recently created voucher in this company - optionally just for one type.
/// Cancelled, deleted and draft vouchers are skipped. Ordered by CreatedAtUtc desc, with
/// VoucherDate desc as a tiebreaker. Returns null, not an error, when nothing matches.
/// </summary>
public record GetLastVoucherQuery(Guid CompanyId, Guid? VoucherTypeId) : IRequest<VoucherDto?>, ICompanyScopedRequest;

/// <summary>
/// Returns the latest usable voucher as a full DTO, or null when the company has none.
/// </summary>
public class GetLastVoucherQueryHandler : IRequestHandler<GetLastVoucherQuery, VoucherDto?>
{
    private readonly IApplicationDbContext _db;

    public GetLastVoucherQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<VoucherDto?> Handle(GetLastVoucherQuery request, CancellationToken ct)
    {
        Guid? id = await FindLastVoucherIdAsync(_db.Vouchers, request.CompanyId, request.VoucherTypeId, ct);
        return id is null ? null : await VoucherDtoBuilder.BuildAsync(_db, request.CompanyId, id.Value, ct);
    }

    /// <summary>
    /// Takes an IQueryable rather than using the context directly, so other code in the assembly
    /// can run the same selection over any voucher source.
    /// </summary>
    internal static async Task<Guid?> FindLastVoucherIdAsync(IQueryable<Voucher> vouchers, Guid companyId, Guid? voucherTypeId, CancellationToken ct)
    {
        var query = vouchers
            .Where(v => v.CompanyId == companyId
                        && v.Status != VoucherStatus.Cancelled
                        && v.Status != VoucherStatus.Draft);

        // A null type id means every voucher type is considered.
        if (voucherTypeId is Guid typeId)
        {
            query = query.Where(v => v.VoucherTypeId == typeId);
        }

        // Because the projection is to a nullable Guid, an empty result comes back as null rather
        // than Guid.Empty.
        return await query
            .OrderByDescending(v => v.CreatedAtUtc)
            .ThenByDescending(v => v.VoucherDate)
            .Select(v => (Guid?)v.Id)
            .FirstOrDefaultAsync(ct);
    }
}
