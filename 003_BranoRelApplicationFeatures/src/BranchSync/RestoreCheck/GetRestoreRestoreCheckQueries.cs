/*
 * Returns the JSON of every master distribution package that this branch has acknowledged, ordered
 * by package number. The caller is first checked and pending changes saved. The delivery ids stay
 * a deferred query, so both tables are filtered in one database call.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>بسته‌های همگام‌سازی اصلی که به این شعبه داده شده‌اند — تا «تعداد بسته‌های پشتیبان (شعبه) با HQ» واقعی باشد.</summary>
public record GetRestoreMastersQuery(Guid CompanyId, Guid BranchId)
    : IRequest<List<string>>, ICompanyScopedRequest;

public class GetRestoreMastersQueryHandler : IRequestHandler<GetRestoreMastersQuery, List<string>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetRestoreMastersQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db; _currentUser = currentUser;
    }

    public async Task<List<string>> Handle(GetRestoreMastersQuery request, CancellationToken ct)
    {
        // Verifies that the caller may act for this company and branch before anything is read.
        _ = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        // Persists any changes the guard left tracked, before the read-only queries run.
        await _db.SaveChangesAsync(ct);

        // Only deliveries with Acknowledged status count. The query is not executed here; it
        // becomes a subquery inside the package query below.
        var imported = _db.MasterBranchDeliveries.AsNoTracking()
            .Where(d => d.CompanyId == request.CompanyId && d.BranchId == request.BranchId && d.Status == BranoRel.Domain.Enums.MasterDeliveryStatus.Acknowledged)
            .Select(d => d.PackageId);
        // Packages are filtered by company again and sorted by ascending PackageNumber. Only the
        // raw PayloadJson strings are returned.
        return await _db.MasterDistributionPackages.AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId && imported.Contains(p.Id))
            .OrderBy(p => p.PackageNumber)
            .Select(p => p.PayloadJson)
            .ToListAsync(ct);
    }
}
