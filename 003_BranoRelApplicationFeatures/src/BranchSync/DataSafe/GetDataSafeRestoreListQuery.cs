using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Dtos;
using BranoRel.Application.Features.BranchSync.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>The restore menu: this branch's ready backups that are still on file, newest first, at most ten.</summary>
public record GetDataSafeRestoreListQuery(Guid CompanyId, Guid BranchId)
    : IRequest<List<DataSafeBackupDto>>, ICompanyScopedRequest;

public class GetDataSafeRestoreListQueryHandler
    : IRequestHandler<GetDataSafeRestoreListQuery, List<DataSafeBackupDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDataSafeStorage _storage;

    public GetDataSafeRestoreListQueryHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDataSafeStorage storage)
    { _db = db; _currentUser = currentUser; _storage = storage; }

    public async Task<List<DataSafeBackupDto>> Handle(
        GetDataSafeRestoreListQuery request, CancellationToken ct)
    {
        // Both the caller check and opening the authorisation happen before any backup data is
        // read.
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        // Looking at the restore menu opens the branch's recovery authorisation.
        await BranchRecoveryData.OpenAuthorizationAsync(_db, request.CompanyId, request.BranchId, ct);
        // Saved at once, so the authorisation stays open even if the listing below fails.
        await _db.SaveChangesAsync(ct);

        // At most ten ready records, newest by taken time; records whose files are gone are
        // dropped afterwards, so fewer than ten may come back.
        var backups = await _db.BranchDataSafeBackups.AsNoTracking()
            .Where(x => x.CompanyId == request.CompanyId && x.BranchId == request.BranchId
                        && x.Status == "Ready")
            .OrderByDescending(x => x.TakenAtUtc)
            .Take(10)
            .ToListAsync(ct);

        // Only what HQ actually still holds - the record says "ready", the file backs it up.
        return backups.Where(r => _storage.Exists(r.Id)).Select(DataSafeData.ToDto).ToList();
    }
}
