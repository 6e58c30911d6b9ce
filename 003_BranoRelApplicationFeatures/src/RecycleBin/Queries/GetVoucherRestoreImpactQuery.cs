using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using MediatR;

namespace BranoRel.Application.Features.RecycleBin.Queries;

/// <summary>
/// Dependency-impact preview for one specific inventory-effecting voucher in
/// the recycle bin. Returns the live rows a restore would otherwise collide
/// with: live <see cref="Domain.Entities.Voucher"/>s that already consume
/// stock at one or more of this voucher's deleted lines' (Item, Godown)
/// pairs. Read-only — never mutates state.
/// </summary>
/// <param name="CompanyId">
/// Explicit company scope. Always caller-supplied; never derived from the
/// ambient context.
/// </param>
/// <param name="VoucherId">
/// Voucher whose restore impact is being previewed. Must be a soft-deleted
/// row in <paramref name="CompanyId"/>'s company — active vouchers are
/// never returned by this query.
/// </param>
public record GetVoucherRestoreImpactQuery(
    Guid CompanyId,
    Guid VoucherId) : IRequest<VoucherRestoreImpactDto>, ICompanyScopedRequest;
