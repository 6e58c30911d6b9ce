/*
 * Links one company to a group company with a sort position, storing only the two ids and an order
 * number.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Groups;

/// <summary>
/// Row-level mapping — which companies belong to which group-company.
/// </summary>
public class GroupCompanyMember : BaseEntity
{
    public Guid GroupCompanyId { get; private set; }
    public Guid CompanyId { get; private set; }
    public int SortOrder { get; private set; }

    private GroupCompanyMember() { }

    public GroupCompanyMember(Guid groupCompanyId, Guid companyId, int sortOrder)
    {
        GroupCompanyId = Guard.AgainstEmpty(groupCompanyId, nameof(groupCompanyId));
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        // The sort order is stored as given, with no range or uniqueness check across a group's
        // members.
        SortOrder = sortOrder;
    }

    public void SetSortOrder(int sortOrder) => SortOrder = sortOrder;
}
