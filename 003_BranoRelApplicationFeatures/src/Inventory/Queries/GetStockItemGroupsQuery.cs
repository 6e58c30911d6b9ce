using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Common;
using BranoRel.Application.Features.Inventory.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries;

/// <summary>Lists item groups in alphabetical order.</summary>
public record GetStockItemGroupsQuery(Guid CompanyId) : IRequest<IReadOnlyCollection<StockItemGroupDto>>, ICompanyScopedRequest;

/// <summary>
/// Gets the next auto-generated master code. Defaults to an item group code; pass <c>Category = true</c>
/// to get a next category code.
/// </summary>
public record GetNextMasterCodeQuery(Guid CompanyId, bool Category = false) : IRequest<string>, ICompanyScopedRequest;

public class GetNextMasterCodeQueryHandler(IApplicationDbContext db) : IRequestHandler<GetNextMasterCodeQuery, string>
{
    /// <summary>
    /// The helper's task is returned without await. With Category false, the default, the item
    /// group code is requested.
    /// </summary>
    public Task<string> Handle(GetNextMasterCodeQuery request, CancellationToken cancellationToken) =>
        request.Category
            ? MasterCodes.NextCategoryCodeAsync(db, request.CompanyId, cancellationToken)
            : MasterCodes.NextItemGroupCodeAsync(db, request.CompanyId, cancellationToken);
}

public class GetStockItemGroupsQueryHandler(IApplicationDbContext db) : IRequestHandler<GetStockItemGroupsQuery, IReadOnlyCollection<StockItemGroupDto>>
{
    public async Task<IReadOnlyCollection<StockItemGroupDto>> Handle(GetStockItemGroupsQuery request, CancellationToken cancellationToken)
    {
        // Only the company's active groups are listed. A group without a parent gets a null parent
        // name, and an empty list comes back when none match.
        return await db.StockItemGroups
            .Include(g => g.ParentGroup)
            .Where(g => g.CompanyId == request.CompanyId && g.IsActive)
            .OrderBy(g => g.Name)
            .Select(g => new StockItemGroupDto(g.Id, g.Name, g.IsActive, g.ParentGroupId, g.ParentGroup != null ? g.ParentGroup.Name : null, g.Code))
            .ToListAsync(cancellationToken);
    }
}
