using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.AddOns;

#region DOCUMENTATION

/*
 * WORKFLOW SCENARIO:
 * A managing director or sales manager performs monthly planning per company branch.
 * Different granularity levels are required depending on the business vertical:
 * - some verticals plan CategoryWise (e.g. "150mm", "100mm")
 * - others plan StockGroupWise
 *
 * The system stores per-item targets (sales quantity, avg price, expected GP) along with
 * fixed/variable overhead expenses and their actual values for the month.
 */

/// <summary>
/// Aggregate root representing the monthly business target profile for a specific company branch and month.
/// </summary>

#endregion

public class MonthlyTarget : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public int Year { get; private set; }
    public int Month { get; private set; }
    /// <summary>
    /// This default only matters on the parameterless path, because the public constructor always
    /// assigns Granularity.
    /// </summary>
    public TargetGranularity Granularity { get; private set; } = TargetGranularity.StockGroupWise;
    
    // Fixed and variable monthly overheads target values
    public decimal ExpectedLabourCost { get; private set; }
    public decimal ExpectedElectricityCost { get; private set; }
    public decimal ExpectedOtherExpenses { get; private set; }
    public decimal ExpectedGroupExpenses { get; private set; }

    /// <summary>Free-form target rows by expense head, stored as JSON.</summary>
    public string? CustomOverheadsJson { get; private set; }

    /// <summary>Ledger against which the electricity target is tracked.</summary>
    public Guid? ElectricityLedgerId { get; private set; }

    // --- ACTUAL Overhead Expenses for this month ---
    public decimal? ActualLabourCost { get; private set; }
    public decimal? ActualElectricityCost { get; private set; }
    public decimal? ActualOtherExpenses { get; private set; }
    public decimal? ActualGroupExpenses { get; private set; }

    /// <summary>Itemized planning child rows.</summary>
    public IReadOnlyCollection<MonthlyTargetItem> Items => _items.AsReadOnly();
    /// <summary>
    /// Items is a read-only view over this list, so rows change only through UpsertItem, AddItem
    /// and ClearItems.
    /// </summary>
    private readonly List<MonthlyTargetItem> _items = new();

    private MonthlyTarget() { }

    public MonthlyTarget(
        Guid companyId,
        int year,
        int month,
        TargetGranularity granularity,
        decimal expectedLabourCost = 0m,
        decimal expectedElectricityCost = 0m,
        decimal expectedOtherExpenses = 0m,
        decimal expectedGroupExpenses = 0m,
        string? customOverheadsJson = null,
        Guid? electricityLedgerId = null)
    {
        // The month is checked before any field is set, so an invalid month never yields a partly
        // built target. Year has no bounds check.
        if (month < 1 || month > 12) throw new ArgumentOutOfRangeException(nameof(month), month, "Month must be between 1 and 12.");
        
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Year = year;
        Month = month;
        Granularity = granularity;
        ExpectedLabourCost = expectedLabourCost;
        ExpectedElectricityCost = expectedElectricityCost;
        ExpectedOtherExpenses = expectedOtherExpenses;
        ExpectedGroupExpenses = expectedGroupExpenses;
        CustomOverheadsJson = customOverheadsJson;
        ElectricityLedgerId = electricityLedgerId;
    }

    /// <summary>
    /// All four expected overheads and the custom JSON are replaced together. A null
    /// customOverheadsJson clears the stored JSON, unlike the ledger below.
    /// </summary>
    public void UpdateExpectedBudgets(
        decimal labour,
        decimal electricity,
        decimal otherExpenses,
        decimal groupExpenses,
        string? customOverheadsJson = null,
        Guid? electricityLedgerId = null)
    {
        ExpectedLabourCost = labour;
        ExpectedElectricityCost = electricity;
        ExpectedOtherExpenses = otherExpenses;
        ExpectedGroupExpenses = groupExpenses;
        CustomOverheadsJson = customOverheadsJson;
        // Only overwrite the ledger when one is supplied, so callers that omit it keep the existing one.
        if (electricityLedgerId.HasValue) ElectricityLedgerId = electricityLedgerId;
    }

    /// <summary>Stamps (or clears) the electricity ledger.</summary>
    public void SetElectricityLedger(Guid? ledgerId) => ElectricityLedgerId = ledgerId;

    /// <summary>
    /// Null means the actual figure has not been recorded. Every call overwrites all four actuals,
    /// so passing null for one clears it.
    /// </summary>
    public void UpdateActualExpenses(decimal? labour, decimal? electricity, decimal? otherExpenses, decimal? groupExpenses)
    {
        ActualLabourCost = labour;
        ActualElectricityCost = electricity;
        ActualOtherExpenses = otherExpenses;
        ActualGroupExpenses = groupExpenses;
    }

    /// <summary>Drops all itemised child rows so they can be re-added cleanly on a re-submit.</summary>
    public void ClearItems() => _items.Clear();

    /// <summary>
    /// Sets the target for a category — adding a new row, or overwriting one already planned.
    /// This is how the two-step target entry (Production, then Sales & Issue) accumulates into a
    /// single consolidated target per category: whichever step runs first creates the row, and the
    /// second updates it in place rather than duplicating it or erroring. Matching is by category name.
    /// </summary>
    public void UpsertItem(
        string itemCategoryName,
        decimal targetSalesQuantity,
        decimal avgSellingPrice,
        decimal avgCostRate = 0m,
        decimal expectedGpPercent = 25m,
        decimal targetProductionQuantity = 0m,
        Guid? stockItemId = null,
        Guid? stockItemGroupId = null)
    {
        // A blank category name is skipped without error, so neither step of the two-step entry
        // can add a nameless row.
        if (string.IsNullOrWhiteSpace(itemCategoryName)) return;

        // Matching skips soft-deleted rows and ignores surrounding whitespace and case, so "
        // 150MM" updates an existing "150mm" row. Only the first match is touched.
        var existing = _items.FirstOrDefault(x =>
            !x.IsDeleted &&
            string.Equals(x.ItemCategoryName.Trim(), itemCategoryName.Trim(), StringComparison.OrdinalIgnoreCase));

        // On update, null stock item and group ids keep the row's current links, so the second
        // entry step need not resend them.
        if (existing is not null)
            existing.Update(targetSalesQuantity, avgSellingPrice, avgCostRate, expectedGpPercent,
                targetProductionQuantity, stockItemId, stockItemGroupId);
        else
            AddItem(itemCategoryName, targetSalesQuantity, avgSellingPrice, avgCostRate, expectedGpPercent,
                targetProductionQuantity, stockItemId, stockItemGroupId);
    }

    /// <summary>
    /// This appends without checking for an existing category. UpsertItem is the path that keeps
    /// one row per category.
    /// </summary>
    public MonthlyTargetItem AddItem(
        string itemCategoryName,
        decimal targetSalesQuantity,
        decimal avgSellingPrice,
        decimal avgCostRate = 0m,
        decimal expectedGpPercent = 25m,
        decimal targetProductionQuantity = 0m,
        Guid? stockItemId = null,
        Guid? stockItemGroupId = null)
    {
        // This target's Id becomes the parent key. The item constructor rejects an empty Guid, so
        // Id must already be assigned before items are added.
        var item = new MonthlyTargetItem(
            Id, itemCategoryName, targetSalesQuantity, avgSellingPrice, avgCostRate, expectedGpPercent,
            targetProductionQuantity, stockItemId, stockItemGroupId);
        _items.Add(item);
        return item;
    }
}
