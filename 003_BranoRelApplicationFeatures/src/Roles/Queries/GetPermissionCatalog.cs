using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Shared.Constants;
using MediatR;

namespace BranoRel.Application.Features.Roles.Queries;

/// <summary>Lists every known permission key, split at its first dot into
/// its module and the rest of the name.</summary>
public record GetPermissionCatalogQuery : IRequest<IReadOnlyList<PermissionDto>>;

public class GetPermissionCatalogQueryHandler
    : IRequestHandler<GetPermissionCatalogQuery, IReadOnlyList<PermissionDto>>
{
    public Task<IReadOnlyList<PermissionDto>> Handle(
        GetPermissionCatalogQuery request, CancellationToken cancellationToken)
    {
        IReadOnlyList<PermissionDto> result = Permissions.All
            .Select(key =>
            {
                // Splitting at most once keeps later dots in the name, so "sales.order.edit" gives
                // module "sales" and name "order.edit".
                var parts = key.Split('.', 2);
                // A key with no dot uses the whole key as both module and name.
                return new PermissionDto(key, parts[0], parts.Length > 1 ? parts[1] : key);
            })
            .ToList();
        return Task.FromResult(result);
    }
}
