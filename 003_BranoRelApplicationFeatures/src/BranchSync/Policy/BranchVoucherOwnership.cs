/*
 * Decides whether a branch-tagged voucher may be changed here. OwnerAsync finds the owning
 * non-headquarters branch, BlockingOwnerAsync waives retired branches for users holding
 * Branches.Manage, and EnsureChangeableAsync throws ForbiddenException with RefusalMessage and
 * RefusalCode when an owner remains.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Policy;

public static class BranchVoucherOwnership
{
    /// <summary>
    /// Passed as ForbiddenException's second argument.
    /// </summary>
    public const string RefusalCode = "branch-voucher";

    /// <summary>
    /// Null means unrestricted: no branch on the voucher, any sync identity for the company, an
    /// HqBranchVouchers entry for it, or a missing or headquarters branch.
    /// </summary>
    public static async Task<BranchVoucherOwner?> OwnerAsync(
        IApplicationDbContext db, Voucher voucher, CancellationToken ct)
    {
        if (voucher.BranchId is not { } branchId) return null;
        if (await db.BranchSyncIdentities.AsNoTracking().AnyAsync(
                i => i.CompanyId == voucher.CompanyId, ct)) return null;
        if (await db.HqBranchVouchers.AsNoTracking().AnyAsync(
                h => h.CompanyId == voucher.CompanyId && h.VoucherId == voucher.Id, ct)) return null;

        // IgnoreQueryFilters keeps soft-deleted branches visible so their IsDeleted flag can mark
        // the owner as decommissioned instead of dropping it.
        var branch = await db.Branches.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.Id == branchId && b.CompanyId == voucher.CompanyId)
            .Select(b => new
            {
                b.BranchCode,
                b.BranchName,
                b.ActivationStatus,
                b.IsHeadquarters,
                b.IsDeleted
            })
            .FirstOrDefaultAsync(ct);

        // Decommissioned status or IsDeleted true marks the owner retired.
        return branch is null || branch.IsHeadquarters
            ? null
            : new BranchVoucherOwner(branchId, branch.BranchCode, branch.BranchName,
                branch.ActivationStatus == BranchActivationStatus.Decommissioned || branch.IsDeleted);
    }

    public static async Task EnsureChangeableAsync(
        IApplicationDbContext db, ICurrentUserService? user, Voucher voucher, string action,
        CancellationToken ct)
    {
        var owner = await BlockingOwnerAsync(db, user, voucher, ct);
        if (owner is not null)
            throw new ForbiddenException(RefusalMessage(voucher.VoucherNumber, owner, action), RefusalCode);
    }

    public static async Task<BranchVoucherOwner?> BlockingOwnerAsync(
        IApplicationDbContext db, ICurrentUserService? user, Voucher voucher, CancellationToken ct)
    {
        var owner = await OwnerAsync(db, voucher, ct);
        if (owner is null) return null;
        // A null user never gets the waiver, and an active branch's voucher stays blocked whatever
        // the permission.
        return owner.Decommissioned && user is not null && user.HasPermission("Branches.Manage")
            ? null
            : owner;
    }

    /// <summary>
    /// Retired owners get the permission hint; otherwise the user is sent to the branch, with
    /// action capitalised to start a sentence.
    /// </summary>
    public static string RefusalMessage(string voucherNumber, BranchVoucherOwner owner, string action)
        => owner.Decommissioned
            ? $"Voucher {voucherNumber} came from branch {owner.BranchCode} - {owner.BranchName}, which is decommissioned or deleted. "
              + $"Only a user allowed to manage branches can {action} it at HQ."
            : $"Voucher {voucherNumber} belongs to branch {owner.BranchCode} - {owner.BranchName}. {Capitalise(action)} it at the branch: "
              + "HQ receives the change within a minute. A change made here would be overwritten by the branch's next edit.";

    /// <summary>
    /// Upper-cases only the first character: 'delete' becomes 'Delete'; an empty string is returned
    /// unchanged.
    /// </summary>
    private static string Capitalise(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}

/// <summary>The branch a voucher carries, and whether that branch is retired.</summary>
public sealed record BranchVoucherOwner(Guid BranchId, string? BranchCode, string BranchName, bool Decommissioned);
