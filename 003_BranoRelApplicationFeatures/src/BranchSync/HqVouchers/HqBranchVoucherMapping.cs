/*
 * Maps an HQ voucher row to its HQ-side DTO. The caller supplies the branch code and name, since
 * the row holds only the branch id.
 */
using BranoRel.Domain.Entities.MultiBranch;

namespace BranoRel.Application.Features.BranchSync.HqVouchers;

internal static class HqBranchVoucherMapping
{
    public static HqBranchVoucherDto ToDto(HqBranchVoucher r, string branchCode, string branchName) => new(
        r.Id, r.BranchId, branchCode, branchName, r.VoucherId, r.VoucherNumber, r.VoucherTypeName,
        r.VoucherDate, r.Amount, r.Revision, r.Status, r.Attempts, r.LastError, r.CreatedAtUtc,
        r.DeliveredAtUtc, r.AppliedAtUtc, r.BranchVoucherNumber);
}
