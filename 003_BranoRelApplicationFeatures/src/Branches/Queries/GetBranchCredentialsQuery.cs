/*
 * Lists the sync credentials of one company without change tracking, optionally narrowed to one
 * branch. Results are ordered with active credentials first, newest first within each group, and
 * projected straight into DTOs.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Branches.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Queries;

/// <summary>The Sync Centre fleet - every enrolled device and whether it is still trusted.</summary>
public record GetBranchCredentialsQuery(Guid CompanyId, Guid? BranchId) : IRequest<IReadOnlyList<BranchCredentialDto>>, ICompanyScopedRequest;

public class GetBranchCredentialsQueryHandler : IRequestHandler<GetBranchCredentialsQuery, IReadOnlyList<BranchCredentialDto>>
{
    private readonly IApplicationDbContext _db;

    public GetBranchCredentialsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<BranchCredentialDto>> Handle(GetBranchCredentialsQuery request, CancellationToken cancellationToken)
    {
        var query = _db.BranchSyncCredentials.AsNoTracking()
            .Where(c => c.CompanyId == request.CompanyId);
        // When BranchId is null, credentials for every branch of the company are returned.
        if (request.BranchId is Guid branchId)
            query = query.Where(c => c.BranchId == branchId);

        // Descending order on IsActive puts true before false, so revoked devices sort last; a
        // credential with no loaded Branch gets an empty branch code.
        return await query
            .OrderByDescending(c => c.IsActive).ThenByDescending(c => c.CreatedAtUtc)
            .Select(c => new BranchCredentialDto(c.Id, c.BranchId, c.Branch != null ? c.Branch.BranchCode : string.Empty,
                c.DeviceIdentifier, c.DeviceLabel, c.IsActive, c.CreatedAtUtc, c.LastSeenAtUtc,
                c.RevokedAtUtc, c.RevocationReason))
            .ToListAsync(cancellationToken);
    }
}
