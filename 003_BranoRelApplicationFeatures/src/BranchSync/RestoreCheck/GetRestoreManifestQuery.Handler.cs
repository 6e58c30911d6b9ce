/*
 * Returns one page of a branch's restore manifest: after the caller guard passes and the statement
 * timeout is set, it reads the latest entry per voucher beyond a sequence cursor, fetching one
 * extra row to detect further pages, and maps the rows into manifest items with a next cursor.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Contracts;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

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
        await Services.BranchCallerGuard.EnsureAsync(
            _db, _currentUser, request.CompanyId, request.BranchId, ct);
        await StatementTimeout.SetLocalAsync(_db, 90_000, ct);

        var latest = RestoreCheckData.LatestPerVoucher(_db, request.CompanyId, request.BranchId);

        // Bounds the page size, so a Take of 0 becomes 1 and a Take of 5000 becomes 2000.
        var take = Math.Clamp(request.Take, 1, 2000);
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

        // With take 100, a 101st row means another page exists, and it is dropped so the page
        // holds exactly take items.
        var hasMore = rows.Count > take;
        if (hasMore)
            rows.RemoveAt(rows.Count - 1);

        var items = rows.Select(r => RestoreCheckData.ToManifest(
            r.ServerSequence, r.EntityId, r.SourceEventId, r.IngestedAtUtc, r.Operation, r.PayloadJson)).ToList();

        // An empty page echoes the incoming cursor, so the caller resumes from the same point.
        return new RestoreManifestPageDto(
            items,
            rows.Count > 0 ? rows[^1].ServerSequence : request.AfterSequence,
            hasMore);
    }
}
