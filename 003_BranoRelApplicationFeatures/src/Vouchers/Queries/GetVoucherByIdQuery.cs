/*
 * Returns one voucher as a DTO built by the shared builder, then adds an owning-branch label. To
 * do this, the handler reloads the voucher within the company, resolves its owner through the
 * branch-ownership helper and sets OwnedByBranch on a copy of the DTO. Each of the three early
 * exits returns the DTO without the label.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Queries;

public record GetVoucherByIdQuery(Guid CompanyId, Guid VoucherId)
    : IRequest<VoucherDto>, ICompanyScopedRequest;

public class GetVoucherByIdQueryHandler : IRequestHandler<GetVoucherByIdQuery, VoucherDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetVoucherByIdQueryHandler(
        IApplicationDbContext db,
        ICurrentUserService? currentUser = null)
    {
        _db = db;
        // The user service is optional, so the stored field may be null; later access uses the
        // null-conditional operator, and with no user the override never applies.
        _currentUser = currentUser!;
    }

    public async Task<VoucherDto> Handle(GetVoucherByIdQuery request, CancellationToken cancellationToken)
    {
        var dto = await VoucherDtoBuilder.BuildAsync(_db, request.CompanyId, request.VoucherId, cancellationToken);

        // Rule 2 (Owned by Branch): look up the owning branch here and
        // decorate the returned DTO only. If the branch has been
        // decommissioned and the caller holds Branches.Manage, the label
        // is dropped.
        var voucher = await _db.Vouchers
            .AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId,
                cancellationToken);
        // A voucher that is not found in this company gets no branch label.
        if (voucher is null) return dto;

        var owner = await BranchVoucherOwnership.OwnerAsync(_db, voucher, cancellationToken);
        if (owner is null) return dto;

        // Super-user override path.
        if (owner.Decommissioned && (_currentUser?.HasPermission("Branches.Manage") ?? false))
            return dto;

        // For example, branch code "BR01" and name "North" give the label "BR01 - North".
        return dto with { OwnedByBranch = $"{owner.BranchCode} - {owner.BranchName}" };
    }
}
