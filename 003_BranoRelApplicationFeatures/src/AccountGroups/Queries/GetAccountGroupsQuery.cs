/*
 * Lists every account group of one company, sorted by name, as DTOs.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.AccountGroups.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AccountGroups.Queries;

public record GetAccountGroupsQuery(Guid CompanyId)
    : IRequest<IReadOnlyCollection<AccountGroupDto>>, ICompanyScopedRequest;

public class GetAccountGroupsQueryHandler(
    IApplicationDbContext db,
    IAccountGroupMapper mapper)
    : IRequestHandler<GetAccountGroupsQuery, IReadOnlyCollection<AccountGroupDto>>
{
    public async Task<IReadOnlyCollection<AccountGroupDto>> Handle(
        GetAccountGroupsQuery request,
        CancellationToken cancellationToken)
    {
        // Filtering and sorting run in the database, while DTO mapping happens in memory after
        // ToListAsync.
        var items = await db.AccountGroups
            .Where(g => g.CompanyId == request.CompanyId)
            .OrderBy(g => g.Name)
            .ToListAsync(cancellationToken);

        // A company with no groups yields an empty list, not null.
        return items.Select(mapper.ToDto).ToList();
    }
}
