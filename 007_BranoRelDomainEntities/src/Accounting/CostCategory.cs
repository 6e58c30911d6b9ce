using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A bucket under which cost centres sit (e.g. "Projects", "Orders").
/// </summary>
public class CostCategory : BaseAuditableEntity, ICompanyScoped
{
    /// <summary>
    /// Company and name are checked only in the constructor; Rename re-checks the name but company
    /// ownership never changes after creation.
    /// </summary>
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = null!;

    /// <summary>Whether revenue (sales/income) items are allocated to cost centres under this category.</summary>
    public bool AllocateRevenueItems { get; private set; } = true;

    /// <summary>Whether non-revenue (expense/purchase) items are allocated to cost centres under this category.</summary>
    public bool AllocateNonRevenueItems { get; private set; }

    private CostCategory() { }

    public CostCategory(Guid companyId, string name, bool allocateRevenueItems, bool allocateNonRevenueItems)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        AllocateRevenueItems = allocateRevenueItems;
        AllocateNonRevenueItems = allocateNonRevenueItems;
    }

    /// <summary>
    /// The name is stored untrimmed, so " Projects" and "Projects" are kept as distinct values.
    /// </summary>
    public void Rename(string name) => Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));

    public void ConfigureAllocation(bool allocateRevenueItems, bool allocateNonRevenueItems)
    {
        AllocateRevenueItems = allocateRevenueItems;
        AllocateNonRevenueItems = allocateNonRevenueItems;
    }
}
