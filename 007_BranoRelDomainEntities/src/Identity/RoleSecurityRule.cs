/*
 * Stores one access rule for a role: the rule and access types, the named facility it covers and a
 * sort position.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Identity;

/// <summary>
/// Menu/form matrix row for a custom role (full access or limited).
/// </summary>
public class RoleSecurityRule : BaseEntity
{
    public Guid RoleId { get; private set; }
    public SecurityRuleType RuleType { get; private set; }
    public SecurityAccessType AccessType { get; private set; }
    public string Facility { get; private set; } = null!;
    public int SortOrder { get; private set; }

    private RoleSecurityRule() { }

    public RoleSecurityRule(
        Guid roleId,
        SecurityRuleType ruleType,
        SecurityAccessType accessType,
        string facility,
        int sortOrder = 0)
    {
        // Id starts as Guid.Empty, so this constructor assigns no identity of its own.
        Id = Guid.Empty;
        // RoleId is stored unchecked; only Facility is guarded against null or blank text.
        RoleId = roleId;
        RuleType = ruleType;
        AccessType = accessType;
        Facility = Guard.AgainstNullOrWhiteSpace(facility, nameof(facility));
        SortOrder = sortOrder;
    }
}
