using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Contracts;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// Every live voucher the restorer must hold — latest version per
/// (EntityId, LineId), deletions included as tombstones — ordered by
/// ServerSequence. This is the halter/auditor shopping list AND the
/// integrity oracle: a healthy archive must contain every EntityId here, and
/// may additionally carry superseded versions in higher sequence ranges.
///
/// NO watermark here on purpose: a watermark makes the query an append-only
/// *delta*, so an edited/deleted historical voucher (its new version, tombstone
/// included, takes a NEW sequence inside the old watermark window) is SILENTLY
/// DROPPED and the restore — gated by the strict audit — never sees it. The
/// integrity oracle MUST see every live EntityId on every run; the strict
/// auditor re-checks hashes in-process so the one-time heavy payload fetch
/// happens only there. (Incremental archive builds get their watermark at the
/// ARCHIVE layer, not from the live log.) Size is bounded by distinct live
/// vouchers (small; the latest-per-voucher group-by scans once), and the page
/// honours a generous Take with a NextAfterSequence continuation.
/// </summary>
public record GetRestoreManifestQuery(
    Guid CompanyId,
    Guid BranchId,
    long AfterSequence = 0,
    int Take = 5000) : IRequest<RestoreManifestPageDto>, ICompanyScopedRequest;

public class GetRestoreManifestQueryHandler
    : IRequestHandler<GetRestoreManifestQuery, RestoreManifestPageDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetRestoreManifestQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<RestoreManifestPageDto> Handle(
        GetRestoreManifestQuery request, CancellationToken ct)
    {
        // Caller scope is checked before the timeout is set or any voucher row is read.
        await Services.BranchCallerGuard.EnsureAsync(
            _db, _currentUser, request.CompanyId, request.BranchId, ct);
        // Raises the statement timeout to 90,000 ms (90 s) because the latest-per-voucher group-by
        // scans the branch's whole log on each page.
        await StatementTimeout.SetLocalAsync(_db, 90_000, ct);

        // Latest version per voucher with tombstones kept and no watermark, so an edited or
        // deleted older voucher still appears under its new sequence.
        var latest = RestoreCheckData.LatestPerVoucher(_db, request.CompanyId, request.BranchId);

        // The record defaults Take to 5000 but pages are capped at 2000; values below 1 become 1.
        var take = Math.Clamp(request.Take, 1, 2000);
        // One extra row is fetched so hasMore can be known without a separate count query; the
        // surplus row is dropped below.
        var rows = await latest
            .Where(e => e.ServerSequence > request.AfterSequence)
            .OrderBy(e => e.ServerSequence)
            .Take(take + 1)
            .Select(e => new
            {
                e.ServerSequence,
                e.EntityId,
                e.SourceEventId,
                e.IngestedAtUtc,
                e.Operation,
                e.PayloadJson,
            })
            .ToListAsync(ct);

        var hasMore = rows.Count > take;
        if (hasMore)
            rows.RemoveAt(rows.Count - 1);

        var items = rows.Select(r => RestoreCheckData.ToManifest(
            r.ServerSequence, r.EntityId, r.SourceEventId, r.IngestedAtUtc, r.Operation, r.PayloadJson)).ToList();

        // The continuation is the last returned ServerSequence, or the caller's own AfterSequence
        // on an empty page, so a repeat call never goes backwards.
        return new RestoreManifestPageDto(
            items,
            rows.Count > 0 ? rows[^1].ServerSequence : request.AfterSequence,
            hasMore);
    }
}
