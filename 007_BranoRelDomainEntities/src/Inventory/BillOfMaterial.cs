using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A recipe for one manufacturable item
/// — the header: the "output" item it produces and how much of it one batch yields.
/// A BOM line is a component quantity list, not a money amount, so `decimal` is used
/// throughout for quantities.
/// </summary>
public class BillOfMaterial : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    public Guid StockItemId { get; private set; }
    public StockItem? StockItem { get; private set; }

    /// <summary>A free-text recipe name — an item can carry several named recipes
    /// (e.g. "Small Batch"/"Large Batch").</summary>
    public string Name { get; private set; } = null!;

    /// <summary>How many units of <see cref="StockItemId"/> one pass of this recipe produces.</summary>
    public decimal OutputQuantity { get; private set; }

    public Guid? UnitId { get; private set; }
    public UnitOfMeasure? Unit { get; private set; }

    /// <summary>Whether this is the output item's default recipe.</summary>
    public bool IsDefault { get; private set; } = true;

    private readonly List<BillOfMaterialComponent> _components = new();
    public IReadOnlyCollection<BillOfMaterialComponent> Components => _components.AsReadOnly();

    private BillOfMaterial() { }

    public BillOfMaterial(
        Guid companyId,
        Guid stockItemId,
        string name,
        decimal outputQuantity,
        Guid? unitId = null,
        bool isDefault = true)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        StockItemId = Guard.AgainstEmpty(stockItemId, nameof(stockItemId));
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        // Zero or negative output quantities are silently replaced with 1 rather than rejected, so
        // a batch always yields a positive amount.
        OutputQuantity = outputQuantity <= 0m ? 1m : outputQuantity;
        UnitId = unitId;
        IsDefault = isDefault;
    }

    public void AddComponent(Guid componentStockItemId, decimal quantity, Guid? unitId = null, string? notes = null)
    {
        // Uses this bill's Id, so the bill must already have a non-empty Id; otherwise the
        // component's empty-id guard throws. The same item can be added twice without any check.
        _components.Add(new BillOfMaterialComponent(Id, componentStockItemId, quantity, unitId, notes));
    }

    public void UpdateHeader(string name, decimal outputQuantity, bool isDefault = true)
    {
        Name = Guard.AgainstNullOrWhiteSpace(name, nameof(name));
        OutputQuantity = outputQuantity <= 0m ? 1m : outputQuantity;
        IsDefault = isDefault;
    }

    public void ClearComponents() => _components.Clear();

    /// <summary>Replaces the whole component set in one shot.</summary>
    public void SetComponents(IEnumerable<BillOfMaterialComponent> components)
    {
        _components.Clear();
        _components.AddRange(components);
    }

    /// <summary>Flips this recipe's default flag — e.g. when demoting the previous default
    /// as part of promoting another one.</summary>
    public void SetDefault(bool isDefault) => IsDefault = isDefault;
}
