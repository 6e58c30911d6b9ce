/*
 * Records how much of one stock item a company produced on one date, as an audited, company-scoped
 * entity. The company and item ids go through Guard.AgainstEmpty before being stored, and
 * UpdateQuantity later replaces the quantity.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.AddOns;

/// <summary>
/// Daily production quantity for an AddOns item.
/// </summary>
public class AddOnDailyProduction : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public DateOnly Date { get; private set; }
    public Guid StockItemId { get; private set; }
    public StockItem StockItem { get; private set; } = null!;
    public decimal QuantityProduced { get; private set; }
    public string? Notes { get; private set; }

    private AddOnDailyProduction() { }

    public AddOnDailyProduction(Guid companyId, DateOnly date, Guid stockItemId, decimal quantityProduced, string? notes = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Date = date;
        StockItemId = Guard.AgainstEmpty(stockItemId, nameof(stockItemId));
        QuantityProduced = quantityProduced;
        Notes = notes;
    }

    public void UpdateQuantity(decimal qty, string? notes = null)
    {
        QuantityProduced = qty;
        // A null notes argument keeps the existing text, while an empty string does overwrite it.
        if (notes != null) Notes = notes;
    }
}
