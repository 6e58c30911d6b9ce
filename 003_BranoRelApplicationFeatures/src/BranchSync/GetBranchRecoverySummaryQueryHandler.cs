/*
 * Builds a recovery summary for one branch of a company. The caller's context and the ids go to
 * BranchCallerGuard, which supplies the branch record, and then the open recovery authorization is
 * loaded. After that, the handler counts the branch's sync envelopes and HQ vouchers, sums their
 * debits, and counts the master packages that apply to the branch. These figures are combined with
 * the branch details and a list of plain-language warnings into a BranchRecoverySummaryDto.
 */
using BranoRel.Application.Common.Errors;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync;

public class GetBranchRecoverySummaryQueryHandler : IRequestHandler<GetBranchRecoverySummaryQuery, BranchRecoverySummaryDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetBranchRecoverySummaryQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<BranchRecoverySummaryDto> Handle(GetBranchRecoverySummaryQuery request, CancellationToken ct)
    {
        var (branch, _) = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        // Pending tracked changes are saved right after the authorization is loaded and before the
        // counting queries run.
        var auth = await BranchRecoveryData.OpenAuthorizationAsync(_db, request.CompanyId, request.BranchId, ct);
        await _db.SaveChangesAsync(ct);

        var envelopes = BranchRecoveryData.LatestPerVoucher(_db, request.CompanyId, request.BranchId)
            .Where(e => e.Operation != "Delete");
        var envelopeCount = await envelopes.CountAsync(ct);
        // Only envelopes in "Failed" or "Committed" status count here, and this number drives the
        // extra warning at the end.
        var undelivered = await envelopes.CountAsync(e => e.Status == "Failed" || e.Status == "Committed", ct);

        var lastReceived = await _db.SyncIngestionEnvelopes.AsNoTracking()
            .Where(e => e.CompanyId == request.CompanyId && e.SourceBranchId == request.BranchId)
            .MaxAsync(e => (DateTimeOffset?)e.IngestedAtUtc, ct);

        var hqVouchers = _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                && v.BranchId == request.BranchId
                && !v.IsDeleted);
        var voucherCount = await hqVouchers.CountAsync(ct);
        // The min and max are fetched only when at least one voucher exists, so a branch with no
        // vouchers reports null for both dates.
        var earliest = voucherCount > 0 ? await hqVouchers.MinAsync(v => (DateOnly?)v.VoucherDate, ct) : null;
        var latest = voucherCount > 0 ? await hqVouchers.MaxAsync(v => (DateOnly?)v.VoucherDate, ct) : null;
        var debits = await _db.VoucherLines.AsNoTracking()
            .Where(l => (int)l.Side == 1
                && hqVouchers.Any(v => v.Id == l.VoucherId && (int)v.Status != 5))
            .SumAsync(l => (decimal?)l.Amount, ct) ?? 0m;

        var lastPackage = await _db.MasterDistributionPackages.AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId
                && p.Status != 0
                && (p.TargetBranchId == null || p.TargetBranchId == request.BranchId))
            .CountAsync(ct);

        var warnings = new List<string>
        {
            lastReceived is { } received
                ? $"Vouchers saved at the branch after HQ last heard from it ({received:dd MMM yyyy HH:mm} UTC) are not at HQ and cannot be rebuilt from here."
                : "HQ has never received a voucher from this branch.",
            "Opening balances, opening stock, users and printing / company settings are not held at HQ. Re-enter them after recovery.",
            "Masters come from HQ's published packages and from the names used in the vouchers.",
        };
        if (undelivered > 0) warnings.Add($"{undelivered} voucher(s) reached HQ but are not applied there yet; they are still included.");

        return new BranchRecoverySummaryDto(
            auth.Id,
            auth.Reason,
            auth.AuthorizedByName,
            auth.AuthorizedAtUtc,
            auth.ExpiresAtUtc,
            branch.BranchCode,
            branch.BranchName,
            branch.Gstin,
            branch.Address,
            branch.City,
            branch.State,
            branch.Pincode,
            branch.PhoneNumber,
            branch.Email,
            envelopeCount,
            undelivered,
            voucherCount,
            debits,
            earliest,
            latest,
            lastReceived,
            lastPackage,
            warnings);
    }
}
