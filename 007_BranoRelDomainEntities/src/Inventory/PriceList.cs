using System.Text.Json;
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A saveable price list (e.g. "Price List A") carrying its own slab tiers in addition to
/// the rates — slabs (e.g. Walking Customer/Shopkeeper/Chemist/Wholesale) are a list-level
/// attribute with many-to-many item/rate coverage.
/// </summary>
public class PriceList : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; } = null!;
    public DateTime? StartDate { get; private set; }
    public DateTime? EndDate { get; private set; }
    public bool IsActive { get; private set; } = true;

    /// <summary>The slab tiers this list offers, stored as a JSON array of names.</summary>
    public string SlabsJson { get; private set; } = "[]";

    public ICollection<PriceListItem> Items { get; private set; } = new List<PriceListItem>();

    private PriceList() { }

    public PriceList(Guid companyId, string name, string slabsJson, DateTime? startDate = null, DateTime? endDate = null, bool isActive = true)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        // A blank value becomes an empty array. Any other text is stored without being checked as
        // JSON.
        SlabsJson = string.IsNullOrWhiteSpace(slabsJson) ? "[]" : slabsJson;
        StartDate = startDate;
        EndDate = endDate;
        IsActive = isActive;
    }

    public void Update(string name, string slabsJson, DateTime? startDate, DateTime? endDate, bool isActive)
    {
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        SlabsJson = string.IsNullOrWhiteSpace(slabsJson) ? "[]" : slabsJson;
        StartDate = startDate;
        EndDate = endDate;
        IsActive = isActive;
    }

    public List<string> GetSlabs()
    {
        // Invalid JSON returns an empty list instead of throwing, so bad data looks the same as a
        // list with no slabs.
        try { return JsonSerializer.Deserialize<List<string>>(SlabsJson) ?? []; }
        catch { return []; }
    }
}

/// <summary>One stock item's rate within one specific slab tier of one specific price list.</summary>
public class PriceListItem : BaseAuditableEntity
{
    public Guid PriceListId { get; private set; }
    public PriceList PriceList { get; private set; } = null!;
    public Guid StockItemId { get; private set; }
    public StockItem StockItem { get; private set; } = null!;
    public string SlabName { get; private set; } = null!;
    public decimal Rate { get; private set; }

    private PriceListItem() { }

    public PriceListItem(Guid priceListId, Guid stockItemId, string slabName, decimal rate)
    {
        PriceListId = Guard.AgainstEmpty(priceListId, nameof(priceListId));
        StockItemId = Guard.AgainstEmpty(stockItemId, nameof(stockItemId));
        SlabName = Guard.AgainstNullOrWhiteSpace(slabName, nameof(slabName));
        // Zero is allowed as a rate. The slab name is not checked against the parent list's slabs.
        Rate = Guard.AgainstNegative(rate, nameof(rate));
    }

    public void UpdateRate(decimal rate) => Rate = Guard.AgainstNegative(rate, nameof(rate));
}
