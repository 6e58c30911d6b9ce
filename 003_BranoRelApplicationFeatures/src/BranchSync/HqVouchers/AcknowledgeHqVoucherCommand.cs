using MediatR;

namespace BranoRel.Application.Features.BranchSync.HqVouchers;

/// <summary>The branch's report for an HQ-originated voucher.
/// <c>Id</c> is the <see cref="BranoRel.Domain.Entities.MultiBranch.HqBranchVoucher"/> row id.
/// Carries the revision and, on success, the branch's voucher number.</summary>
public sealed record AcknowledgeHqVoucherCommand(
    Guid CompanyId,
    Guid BranchId,
    Guid Id,
    int Revision,
    bool Success,
    string? ErrorMessage,
    string? VoucherNumber) : IRequest<bool>;
