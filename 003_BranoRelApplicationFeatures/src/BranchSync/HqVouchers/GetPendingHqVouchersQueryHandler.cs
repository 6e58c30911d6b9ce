/*
 * Serves a branch's poll for HQ-originated vouchers. Once the caller guard passes, it loads up to
 * 100 Pending or Delivered rows for that company and branch, marks each Delivered, saves, and maps
 * them to DTOs. Delivered rows still match the filter, so a row is sent again on every poll while
 * its status stays Delivered.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqVouchers;

/// <summary>The branch polls for HQ-originated vouchers.
/// Returned rows are marked Delivered — the branch treats receipt as delivery; success/failure then
/// follows via <see cref="AcknowledgeHqVoucherCommand"/>.</summary>
public sealed class GetPendingHqVouchersQueryHandler : IRequestHandler<GetPendingHqVouchersQuery, List<BranchHqVoucherDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPendingHqVouchersQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db; _currentUser = currentUser;
    }

    public async Task<List<BranchHqVoucherDto>> Handle(GetPendingHqVouchersQuery request, CancellationToken ct)
    {
        _ = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);

        // Sorting by voucher date and then creation time makes Take(100) pick the earliest rows.
        // For example, with 150 waiting rows, the first 100 come back and the rest wait for later
        // polls.
        var rows = await _db.HqBranchVouchers
            .Where(h => h.CompanyId == request.CompanyId && h.BranchId == request.BranchId
                        && (h.Status == "Pending" || h.Status == "Delivered"))
            .OrderBy(h => h.VoucherDate).ThenBy(h => h.CreatedAtUtc)
            .Take(100)
            .ToListAsync(ct);

        // A single timestamp is taken so every row in the batch gets the same delivery time.
        var now = DateTimeOffset.UtcNow;
        foreach (var r in rows)
            r.MarkDelivered(now);
        await _db.SaveChangesAsync(ct);

        return rows.Select(r => new BranchHqVoucherDto(r.Id, r.VoucherId, r.VoucherNumber,
            r.VoucherTypeName, r.VoucherDate, r.Amount, r.Revision, r.PayloadJson, r.ChecksumSha256)).ToList();
    }
}
