/*
 * Returns the branch's newest Data Safe key, and creates version 1 from 32 random bytes when the
 * branch has none yet. The caller guard runs first. The handler then reads the highest version for
 * this company and branch, and adds a key only when that read finds nothing. It saves before
 * returning the version and KeyBase64.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>
/// The branch's Data Safe key - creates it the first time, returns the one in
/// use after.
///
/// Branch-scoped, not login-scoped: the branch's credential unlocks it.
/// </summary>
public record GetDataSafeKeyQuery(Guid CompanyId, Guid BranchId)
    : IRequest<DataSafeKeyDto>, ICompanyScopedRequest;

public class GetDataSafeKeyQueryHandler : IRequestHandler<GetDataSafeKeyQuery, DataSafeKeyDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetDataSafeKeyQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db; _currentUser = currentUser;
    }

    public async Task<DataSafeKeyDto> Handle(GetDataSafeKeyQuery request, CancellationToken ct)
    {
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);

        // Sorting by Version descending picks the newest key: with versions 1 and 2 stored,
        // version 2 is returned.
        var key = await _db.BranchDataSafeKeys
            .Where(k => k.CompanyId == request.CompanyId && k.BranchId == request.BranchId)
            .OrderByDescending(k => k.Version)
            .FirstOrDefaultAsync(ct);

        if (key is null)
        {
            key = BranchDataSafeKey.Create(
                request.CompanyId, request.BranchId, 1, RandomNumberGenerator.GetBytes(32));
            _db.BranchDataSafeKeys.Add(key);
        }
        // Saving here persists the key created on a first call.
        await _db.SaveChangesAsync(ct);

        return new DataSafeKeyDto(key.Version, key.KeyBase64);
    }
}
