/*
 * Reports the newest ingested envelope for one company branch, so a caller can see where its sync
 * log ends. The handler runs the branch caller guard, saves pending changes, then reads a single
 * row: the event id, ingestion time and server sequence of the envelope with the highest sequence.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

public record GetRestoreWatermarkQuery(Guid CompanyId, Guid BranchId) : IRequest<RestoreWatermarkDto>, ICompanyScopedRequest;

public class GetRestoreWatermarkQueryHandler : IRequestHandler<GetRestoreWatermarkQuery, RestoreWatermarkDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetRestoreWatermarkQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<RestoreWatermarkDto> Handle(GetRestoreWatermarkQuery request, CancellationToken ct)
    {
        // The guard's return value is discarded; the handler only needs it to complete.
        _ = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        await _db.SaveChangesAsync(ct);

        // Every entity type counts here, not just vouchers, and ordering by ServerSequence
        // descending makes the first row the newest.
        var newest = await _db.SyncIngestionEnvelopes
            .AsNoTracking()
            .Where(e => e.CompanyId == request.CompanyId && e.SourceBranchId == request.BranchId)
            .OrderByDescending(e => e.ServerSequence)
            .Select(e => new { e.SourceEventId, e.IngestedAtUtc, e.ServerSequence })
            .FirstOrDefaultAsync(ct);

        // A branch with no envelopes yields nulls and sequence 0, the manifest query's default
        // AfterSequence.
        return newest is null
            ? new RestoreWatermarkDto(null, null, 0)
            : new RestoreWatermarkDto(newest.SourceEventId, newest.IngestedAtUtc, newest.ServerSequence);
    }
}
