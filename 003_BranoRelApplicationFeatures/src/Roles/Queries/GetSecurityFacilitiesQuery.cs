using BranoRel.Application.Features.Roles.Common;
using BranoRel.Application.Features.Roles.Dtos;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Roles.Queries;

/// <summary>
/// Backend-owned catalogue of assignable facilities plus the valid rule-type /
/// access-type vocabulary. The Role Security UI renders its Inclusion / Exclusion
/// selectors from this so the frontend never hardcodes facilities.
/// </summary>
public record GetSecurityFacilitiesQuery : IRequest<SecurityFacilityMetadataDto>;

/// <summary>
/// Builds the catalogue in memory with no database access, so it reflects only the static facility
/// list and enum definitions.
/// </summary>
public class GetSecurityFacilitiesQueryHandler
    : IRequestHandler<GetSecurityFacilitiesQuery, SecurityFacilityMetadataDto>
{
    public Task<SecurityFacilityMetadataDto> Handle(GetSecurityFacilitiesQuery request, CancellationToken cancellationToken)
    {
        var facilities = SecurityFacilitiesCatalog.All
            .Select(f => new SecurityFacilityDto(f.Id, f.Name, f.Category, f.ParentFacilityId))
            .ToList();

        // Enum names, not numeric values, are sent, so renaming an enum member changes what the UI
        // receives and submits.
        var accessTypes = Enum.GetNames<SecurityAccessType>().ToList();
        var ruleTypes = Enum.GetNames<SecurityRuleType>().ToList();

        return Task.FromResult(new SecurityFacilityMetadataDto(facilities, accessTypes, ruleTypes));
    }
}
