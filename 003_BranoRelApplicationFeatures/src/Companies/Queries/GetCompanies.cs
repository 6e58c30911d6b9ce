/*
 * Loads all companies sorted by name without change tracking. For an authenticated caller lacking
 * all-company access, it keeps only companies whose Id is in the caller's accessible set, then
 * maps each to a DTO with secrets masked.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Companies.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Queries;

public record GetCompaniesQuery : IRequest<IReadOnlyCollection<CompanyDto>>;

public class GetCompaniesQueryHandler(
    IApplicationDbContext db,
    ICompanyMapper mapper,
    ICurrentUserService currentUser)
    : IRequestHandler<GetCompaniesQuery, IReadOnlyCollection<CompanyDto>>
{
    public async Task<IReadOnlyCollection<CompanyDto>> Handle(GetCompaniesQuery request, CancellationToken cancellationToken)
    {
        var companies = await db.Companies.AsNoTracking().OrderBy(c => c.Name).ToListAsync(cancellationToken);

        // Unauthenticated callers skip this filter. Filtering happens in memory on the
        // already-sorted list, so name order is kept.
        if (currentUser.IsAuthenticated && !currentUser.HasAllCompanyAccess)
        {
            var accessible = currentUser.AccessibleCompanyIds;
            companies = companies.Where(c => accessible.Contains(c.Id)).ToList();
        }

        return companies.Select(c => mapper.ToDto(c).WithMaskedSecrets()).ToList();
    }
}
