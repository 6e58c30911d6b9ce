using MediatR;

namespace BranoRel.Application.Features.BranchSync.HqVouchers;

/// <summary>The branch polls for HQ-originated vouchers.</summary>
public sealed record GetPendingHqVouchersQuery(Guid CompanyId, Guid BranchId)
    : IRequest<List<BranchHqVoucherDto>>;
