using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Roles.Dtos;

/// <summary>
/// Represents a security rule associated with a role.
/// </summary>
/// <param name="RuleType">The type of security rule.</param>
/// <param name="AccessType">The access type granted by the rule.</param>
/// <param name="Facility">The facility code.</param>
/// <param name="FacilityName">The facility name.</param>
/// <param name="SortOrder">The sort order for displaying the rule.</param>
public record RoleSecurityRuleDto(
    SecurityRuleType RuleType,
    SecurityAccessType AccessType,
    string Facility,
    string FacilityName,
    int SortOrder = 0);
