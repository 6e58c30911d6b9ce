/*
 * Lists restore check results for one branch of one company, newest finish time first. Rows are
 * read without change tracking and projected straight into DTOs.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>Son restore guvenlik kontrolu sonuclarini listeler — yoneticinin “geri yukleme temiz miydi?” yaniti.</summary>
public class GetBranchRestoreChecksQueryHandler
    : IRequestHandler<GetBranchRestoreChecksQuery, List<BranchRestoreCheckDto>>
{
    private readonly IApplicationDbContext _db;

    public GetBranchRestoreChecksQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<List<BranchRestoreCheckDto>> Handle(GetBranchRestoreChecksQuery request, CancellationToken ct)
    {
        // Take(30) comes after the descending sort, so only the thirty most recently finished
        // checks come back. A branch with no checks yields an empty list.
        return await _db.BranchRestoreChecks
            .AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId && c.BranchId == request.BranchId)
            .OrderByDescending(c => c.FinishedAtUtc)
            .Take(30)
            .Select(c => new BranchRestoreCheckDto(
                c.Id, c.Device, c.Trigger, c.StartedAtUtc, c.FinishedAtUtc, c.Outcome,
                c.HqVouchers, c.BranchVouchers, c.Downloaded, c.Updated, c.DeletedAtBranch,
                c.Resent, c.Conflicts, c.Remaining, c.MasterPackages, c.Summary))
            .ToListAsync(ct);
    }
}
