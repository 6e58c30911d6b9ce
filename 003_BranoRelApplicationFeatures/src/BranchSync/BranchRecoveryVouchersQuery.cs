/*
 * Returns one page of a branch's voucher recovery data. The handler checks the caller and obtains
 * an authorization through BranchRecoveryData. It records the credential and device on that
 * authorization through Start and saves. It then reads entries from LatestPerVoucher that are not
 * Delete operations and lie past AfterSequence, in ServerSequence order, giving the client a
 * cursor for the next page.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync;

/// <summary>
/// Pages through the branch's recoverable VOUCHER ledger — the latest
/// non-delete envelope per voucher. Deleted vouchers are excluded.
/// </summary>
public record GetBranchRecoveryVouchersQuery(
    Guid CompanyId,
    Guid BranchId,
    long AfterSequence,
    int Take,
    string? Device
) : IRequest<BranchRecoveryPageDto>, ICompanyScopedRequest;

public class GetBranchRecoveryVouchersQueryHandler : IRequestHandler<GetBranchRecoveryVouchersQuery, BranchRecoveryPageDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetBranchRecoveryVouchersQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<BranchRecoveryPageDto> Handle(GetBranchRecoveryVouchersQuery request, CancellationToken ct)
    {
        var (_, credential) = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        var authorization = await BranchRecoveryData.OpenAuthorizationAsync(_db, request.CompanyId, request.BranchId, ct);
        // A null or whitespace Device falls back to the credential's DeviceLabel.
        authorization.Start(credential.Id, string.IsNullOrWhiteSpace(request.Device) ? credential.DeviceLabel : request.Device, DateTimeOffset.UtcNow);
        await _db.SaveChangesAsync(ct);

        // Take is clamped to the range 1 to 500, so a request for 0 gives 1 and a request for 1000
        // gives 500.
        var take = Math.Clamp(request.Take, 1, 500);
        // One row beyond take is fetched only to learn whether another page exists.
        var rows = await BranchRecoveryData.LatestPerVoucher(_db, request.CompanyId, request.BranchId)
            .Where(e => e.Operation != "Delete"
                        && e.ServerSequence > request.AfterSequence)
            .OrderBy(e => e.ServerSequence)
            .Take(take + 1)
            .Select(e => new BranchRecoveryItemDto(e.ServerSequence, e.EntityId, e.Status, e.PayloadJson))
            .ToListAsync(ct);

        // With take 100 and 101 rows returned, hasMore is true and the 101st row is dropped, so
        // the page holds exactly 100 items.
        var hasMore = rows.Count > take;
        if (hasMore) rows.RemoveAt(rows.Count - 1);

        // LastSequence is the cursor for the next call; on an empty page it stays at
        // AfterSequence, so the client can resend the same value.
        return new BranchRecoveryPageDto(
            Items: rows,
            LastSequence: rows.Count > 0 ? rows[^1].Sequence : request.AfterSequence,
            HasMore: hasMore
        );
    }
}
