using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// One component line within a <see cref="BillOfMaterial"/>
/// — the stock item consumed and how much of it one batch (of the parent bill's
/// <see cref="BillOfMaterial.OutputQuantity"/>) needs. <see cref="Quantity"/> is `decimal`
/// — a component quantity is a measured amount (e.g. 2.25 of one thing per unit out), never
/// a money value.
/// </summary>
public class BillOfMaterialComponent : BaseEntity
{
    public Guid BillOfMaterialId { get; private set; }

    public Guid ComponentStockItemId { get; private set; }
    public StockItem? ComponentStockItem { get; private set; }

    public decimal Quantity { get; private set; }

    public Guid? UnitId { get; private set; }
    public UnitOfMeasure? Unit { get; private set; }

    public string? Notes { get; private set; }

    private BillOfMaterialComponent() { }

    public BillOfMaterialComponent(
        Guid billOfMaterialId,
        Guid componentStockItemId,
        decimal quantity,
        Guid? unitId = null,
        string? notes = null)
    {
        BillOfMaterialId = Guard.AgainstEmpty(billOfMaterialId, nameof(billOfMaterialId));
        ComponentStockItemId = Guard.AgainstEmpty(componentStockItemId, nameof(componentStockItemId));
        // Unlike the parent's OutputQuantity, which is coerced to 1, a zero or negative component
        // quantity throws.
        Quantity = quantity <= 0m
            ? throw new ArgumentOutOfRangeException(nameof(quantity), "Component quantity must be greater than zero.")
            : quantity;
        UnitId = unitId;
        Notes = notes;
    }
}
