/*
 * Declares a company-scoped summary query and answers the recoveries query by reading one branch's
 * recovery authorizations without tracking, keeping the newest twenty by authorization time, and
 * mapping each to a DTO against one current time.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync;

public record GetBranchRecoverySummaryQuery(Guid CompanyId, Guid BranchId)
    : IRequest<BranchRecoverySummaryDto>, ICompanyScopedRequest;

public class GetBranchRecoveriesQueryHandler
    : IRequestHandler<GetBranchRecoveriesQuery, List<BranchRecoveryAuthorizationDto>>
{
    private readonly IApplicationDbContext _db;
    public GetBranchRecoveriesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<BranchRecoveryAuthorizationDto>> Handle(GetBranchRecoveriesQuery request, CancellationToken ct)
    {
        // The time is captured once before the query, so every row is mapped against the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        var rows = await _db.BranchRecoveryAuthorizations.AsNoTracking()
            .Where(a => a.CompanyId == request.CompanyId && a.BranchId == request.BranchId)
            .OrderByDescending(a => a.AuthorizedAtUtc)
            .Take(20)
            .ToListAsync(ct);

        return rows.Select(a => BranchRecoveryData.ToDto(a, now)).ToList();
    }
}
