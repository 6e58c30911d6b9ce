/*
 * Models a company's cost centre. It must belong to one cost category and may name a parent cost
 * centre by id. The constructor and Reassign guard the category id, while the parent id is stored
 * as given.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A department/project that transactions can be allocated to (e.g. "Projects -> Site A").
/// Nests optionally by another cost centre.
/// </summary>
public class CostCentre : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = null!;
    public Guid CostCategoryId { get; private set; }
    public Guid? ParentCostCentreId { get; private set; }

    private CostCentre() { }

    public CostCentre(Guid companyId, string name, Guid costCategoryId, Guid? parentCostCentreId = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        CostCategoryId = Guard.AgainstEmpty(costCategoryId, nameof(costCategoryId));
        ParentCostCentreId = parentCostCentreId;
    }

    public void Rename(string name) => Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));

    /// <summary>
    /// The self-parent check runs before the category guard, so a call that is wrong on both counts
    /// fails with InvalidOperationException. Only a direct self-reference is compared here;
    /// ancestors further up the chain are not looked at.
    /// </summary>
    public void Reassign(Guid costCategoryId, Guid? parentCostCentreId)
    {
        if (parentCostCentreId == Id)
            throw new InvalidOperationException("A cost centre cannot be its own parent.");
        CostCategoryId = Guard.AgainstEmpty(costCategoryId, nameof(costCategoryId));
        ParentCostCentreId = parentCostCentreId;
    }
}
