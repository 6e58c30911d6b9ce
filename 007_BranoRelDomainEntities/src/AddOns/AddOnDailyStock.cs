/*
 * Holds one company's stock quantity, ordered quantity and average rate for a stock item on a
 * date, and keeps StockValue derived from them. The constructor and UpdateStock each recompute the
 * value as quantity times rate, so both must change together if the formula changes.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.AddOns;

/// <summary>
/// Daily stock and order values for an AddOns item.
/// </summary>
public class AddOnDailyStock : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public DateOnly Date { get; private set; }
    public Guid StockItemId { get; private set; }
    public StockItem StockItem { get; private set; } = null!;
    public decimal StockQuantity { get; private set; }
    public decimal OrderedQuantity { get; private set; }
    public decimal AvgRate { get; private set; }
    public decimal StockValue { get; private set; }
    public string? Notes { get; private set; }

    private AddOnDailyStock() { }

    public AddOnDailyStock(
        Guid companyId,
        DateOnly date,
        Guid stockItemId,
        decimal stockQuantity,
        decimal orderedQuantity = 0,
        decimal avgRate = 0,
        string? notes = null)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Date = date;
        StockItemId = Guard.AgainstEmpty(stockItemId, nameof(stockItemId));
        StockQuantity = stockQuantity;
        OrderedQuantity = orderedQuantity;
        AvgRate = avgRate;
        // Rounded to two decimals with halves going away from zero: 12.5 × 3.21 = 40.125 becomes
        // 40.13, and -40.125 becomes -40.13.
        StockValue = Math.Round(stockQuantity * avgRate, 2, MidpointRounding.AwayFromZero);
        Notes = notes;
    }

    public void UpdateStock(decimal stockQuantity, decimal orderedQuantity, decimal avgRate, string? notes = null)
    {
        StockQuantity = stockQuantity;
        OrderedQuantity = orderedQuantity;
        AvgRate = avgRate;
        StockValue = Math.Round(stockQuantity * avgRate, 2, MidpointRounding.AwayFromZero);
        // A null notes argument leaves the existing notes unchanged.
        if (notes != null) Notes = notes;
    }
}
