/*
 * Pins one customer ledger to a named slab within a company, optionally to a specific price list
 * and an optional start and end date. The constructor and Update both reject a blank slab name,
 * and Update rewrites the slab, dates and active flag while only touching the price list when one
 * is supplied.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A specific customer pinned to a specific slab/tier — and optionally to its own price list.
/// This assignment decides which *slab* (and, optionally, which list entirely) applies for
/// the [StartDate, EndDate] window.
/// </summary>
public class CustomerPriceListAssignment : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid LedgerId { get; private set; }
    public BranoRel.Domain.Entities.Accounting.Ledger Ledger { get; private set; } = null!;
    public Guid? PriceListId { get; private set; }
    public PriceList? PriceList { get; private set; }
    public string SlabName { get; private set; } = null!;
    public DateTime? StartDate { get; private set; }
    public DateTime? EndDate { get; private set; }
    public bool IsActive { get; private set; } = true;

    private CustomerPriceListAssignment() { }

    public CustomerPriceListAssignment(
        Guid companyId,
        Guid ledgerId,
        string slabName,
        DateTime? startDate = null,
        DateTime? endDate = null,
        Guid? priceListId = null,
        bool isActive = true)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        LedgerId = Guard.AgainstEmpty(ledgerId, nameof(ledgerId));
        // The guard's returned value is stored, so a null or whitespace slab name throws before
        // any field is set.
        SlabName = Guard.AgainstNullOrWhiteSpace(slabName, nameof(slabName));
        StartDate = startDate;
        EndDate = endDate;
        PriceListId = priceListId;
        IsActive = isActive;
    }

    public void Update(string slabName, DateTime? startDate, DateTime? endDate, bool isActive, Guid? priceListId = null)
    {
        SlabName = Guard.AgainstNullOrWhiteSpace(slabName, nameof(slabName));
        StartDate = startDate;
        EndDate = endDate;
        IsActive = isActive;
        // A null priceListId keeps the current list rather than clearing it, so Update can switch
        // a pinned list but never unpin it back to null.
        if (priceListId.HasValue)
            PriceListId = priceListId;
    }
}
