using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Domain.ValueObjects;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// A stock item from the inventory items master. Mirrors a <c>STOCKITEM</c> from the
/// Tally export.
///
/// <para>
/// Only the static opening figures and the reorder thresholds live on this aggregate.
/// </para>
/// </summary>
public class StockItem : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string Name { get; private set; }

    /// <summary><c>BASEUNITS</c> — FK to <c>UnitOfMeasure</c>.</summary>
    public Guid UnitId { get; private set; }
    public UnitOfMeasure Unit { get; private set; } = null!;

    /// <summary>
    /// <c>ALIASES</c> — alternate free-text spellings under which the same item arrives.
    /// Stored exactly as given. Nullable — an item with no known aliases simply has none.
    /// </summary>
    public string? Aliases { get; private set; }

    /// <summary>
    /// <c>PARTNUMBER</c> — the supplier's part/catalogue number. Blank becomes null,
    /// anything else is stored trimmed.
    /// </summary>
    public string? PartNumber { get; private set; }

    /// <summary>
    /// The item's barcode. Blank becomes null, anything else is stored trimmed.
    /// </summary>
    public string? Barcode { get; private set; }

    /// <summary>
    /// <c>ADDITIONALUNITS</c> — the secondary unit the item is also traded in (e.g. Pen
    /// bought by the dozen but counted loose).
    /// </summary>
    public Guid? AlternateUnitId { get; private set; }
    public UnitOfMeasure? AlternateUnit { get; private set; }

    /// <summary>
    /// Conversion factor for <see cref="AlternateUnitId"/> — always positive when an
    /// alternate unit is set, null otherwise.
    /// </summary>
    public decimal? AlternateUnitConversionFactor { get; private set; }

    /// <summary>
    /// HSN code — nullable, firms vary on whether they record HSN at item level at all.
    /// </summary>
    public string? HsnCode { get; private set; }

    /// <summary>
    /// The item's own GST rate, carried as a whole-number percent (e.g. 28, not 0.28).
    /// </summary>
    public decimal? GstRatePercent { get; private set; }

    /// <summary>
    /// <c>PARENT</c> — the item's immediate stock group. Nullable.
    /// </summary>
    public Guid? ItemGroupId { get; private set; }
    public StockItemGroup? ItemGroup { get; private set; }

    /// <summary>
    /// Universal Article Number — a single free-text value.
    /// </summary>
    public string? UanCode { get; private set; }

    /// <summary>
    /// The product's classification, stored as text.
    /// </summary>
    public string? ProductType { get; private set; }

    /// <summary>
    /// Denormalised name of the linked <see cref="StockCategory"/>, kept alongside
    /// <see cref="StockCategoryId"/> so a read that doesn't load the category row still
    /// has a readable value.
    /// </summary>
    public string? Category { get; private set; }

    /// <summary>
    /// Links <see cref="Category"/>'s display name to a <see cref="StockCategory"/> row.
    /// </summary>
    public Guid? StockCategoryId { get; private set; }
    public StockCategory? StockCategory { get; private set; }

    /// <summary>
    /// Minimum order quantity — a count denominated in the item's own <see cref="UnitId"/>.
    /// </summary>
    public decimal? Moq { get; private set; }

    /// <summary>
    /// The item's material, stored as text.
    /// </summary>
    public string? Material { get; private set; }

    /// <summary>
    /// Net weight — nullable, since it isn't always known.
    /// </summary>
    public decimal? NetWeight { get; private set; }

    /// <summary>
    /// Gross weight — nullable, since it isn't always known.
    /// </summary>
    public decimal? GrossWeight { get; private set; }

    /// <summary>
    /// A typed duration such as "4-6 weeks" — deliberately not forced into a number,
    /// since supplier texts phrase it inconsistently.
    /// </summary>
    public string? LeadTime { get; private set; }

    /// <summary>
    /// Free-text notes about the item.
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// The selling rate. Never negative.
    /// </summary>
    public decimal SalesRate { get; private set; }

    /// <summary>
    /// The buying rate. Never negative.
    /// </summary>
    public decimal PurchaseRate { get; private set; }

    public decimal OpeningStockQty { get; private set; }
    public decimal OpeningStockRate { get; private set; }

    /// <summary>
    /// An MRP print/lookup price, distinct from <see cref="SalesRate"/>. Nullable:
    /// an item can legitimately have no MRP recorded at all.
    /// </summary>
    public decimal? Mrp { get; private set; }

    /// <summary>
    /// The count/volume at which replenishment should be initiated — zero means
    /// "no alert threshold set."
    /// </summary>
    public decimal ReorderLevel { get; private set; }

    /// <summary>
    /// The minimum stock floor, never above a non-zero <see cref="ReorderLevel"/>.
    /// Zero means "no minimum floor set."
    /// </summary>
    public decimal MinimumStock { get; private set; }

    /// <summary>
    /// The quantity to reorder once stock falls below <see cref="ReorderLevel"/>.
    /// </summary>
    public decimal ReorderQuantity { get; private set; }

    /// <summary>
    /// How stock movements for this item get valued — see <see cref="StockCostingMethod"/>.
    /// Null means "not configured".
    /// </summary>
    public StockCostingMethod? CostingMethod { get; private set; }

    /// <summary>
    /// JSON-serialized warehouse-to-cost map for standard costing. Null means
    /// "not configured".
    /// </summary>
    public string? StandardCostsJson { get; private set; }

    /// <summary>
    /// Whether this item has been pinned as a favourite — a per-item preference.
    /// </summary>
    public bool IsFavorite { get; private set; }

    /// <summary>
    /// Tally's own <c>GUID</c> — its reconnection key on re-export. Set only through
    /// <see cref="SetTallyGuid"/>.
    /// </summary>
    public string? TallyGuid { get; private set; }
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Parameterless constructor for EF Core materialisation; it bypasses every guard, so loaded
    /// rows are not re-validated.
    /// </summary>
    private StockItem() { }   // EF Core

    /// <summary>
    /// Only the constructor and SetIdentifiers run Clean, and only the constructor and
    /// SetAlternateUnit enforce the positive-factor rule, so no other path can leave an alternate
    /// unit without a factor.
    /// </summary>
    public StockItem(Guid companyId, string name, Guid unitId, decimal salesRate, decimal purchaseRate, decimal openingStockQty, decimal openingStockRate, string? hsnCode = null, decimal? gstRatePercent = null, string? aliases = null, string? partNumber = null, string? barcode = null, Guid? alternateUnitId = null, decimal? alternateUnitConversionFactor = null, Guid? itemGroupId = null, bool isFavorite = false)
    {
        CompanyId = Guard.AgainstEmpty(companyId);
        Name = Guard.AgainstNullOrWhiteSpace(name);
        UnitId = Guard.AgainstEmpty(unitId);
        SalesRate = Guard.AgainstNegative(salesRate, nameof(salesRate));
        PurchaseRate = Guard.AgainstNegative(purchaseRate, nameof(purchaseRate));
        // Opening quantity is deliberately left unguarded, unlike the opening rate, so a negative
        // opening quantity is accepted here and in SetOpeningStock.
        OpeningStockQty = openingStockQty;
        OpeningStockRate = Guard.AgainstNegative(openingStockRate, nameof(openingStockRate));
        // HSN code and GST rate are stored as given, with no trimming, blank-to-null or range
        // check.
        HsnCode = hsnCode;
        GstRatePercent = gstRatePercent;
        Aliases = aliases;
        PartNumber = Clean(partNumber);
        Barcode = Clean(barcode);
        ItemGroupId = itemGroupId;
        IsFavorite = isFavorite;
        // Runs last so a missing or non-positive factor throws after the other fields are
        // assigned, though the object is never returned in that case.
        SetAlternateUnit(alternateUnitId, alternateUnitConversionFactor);
    }

    public void Rename(string name) => Name = Guard.AgainstNullOrWhiteSpace(name);

    /// <summary>
    /// Stores Tally's own <c>GUID</c>, trimmed and capped at 64 characters; blank
    /// becomes null.
    /// </summary>
    public void SetTallyGuid(string? tallyGuid)
        => TallyGuid = string.IsNullOrWhiteSpace(tallyGuid) ? null : tallyGuid.Trim().Length > 64 ? tallyGuid.Trim()[..64] : tallyGuid.Trim();

    /// <summary>
    /// Toggles this item's own favourite flag.
    /// </summary>
    public void SetIsFavorite(bool isFavorite) => IsFavorite = isFavorite;

    /// <summary>
    /// Sets the item-level costing method. Null clears it back to "not configured";
    /// anything outside the defined enum range is rejected.
    /// </summary>
    public void SetCostingMethod(StockCostingMethod? method)
    {
        // Enum.IsDefined catches values cast from out-of-range integers, e.g.
        // (StockCostingMethod)99, which the nullable type would otherwise accept.
        if (method.HasValue && !Enum.IsDefined(method.Value))
            throw new ArgumentOutOfRangeException(nameof(method), "Unknown stock costing method.");
        CostingMethod = method;
    }

    /// <summary>
    /// Stores a JSON-serialized warehouse-to-cost map, trimmed; not validated structurally
    /// here. Blank becomes null.
    /// </summary>
    public void SetStandardCosts(string? standardCostsJson) => StandardCostsJson = string.IsNullOrWhiteSpace(standardCostsJson) ? null : standardCostsJson.Trim();

    /// <summary>
    /// Both rates are checked before either is written only per rate: a negative purchase rate
    /// throws after SalesRate has already been changed.
    /// </summary>
    public void SetRates(decimal salesRate, decimal purchaseRate)
    {
        SalesRate = Guard.AgainstNegative(salesRate, nameof(salesRate));
        PurchaseRate = Guard.AgainstNegative(purchaseRate, nameof(purchaseRate));
    }

    /// <summary>
    /// As in the constructor, the quantity may be negative while the rate may not.
    /// </summary>
    public void SetOpeningStock(decimal openingStockQty, decimal openingStockRate)
    {
        OpeningStockQty = openingStockQty;
        OpeningStockRate = Guard.AgainstNegative(openingStockRate, nameof(openingStockRate));
    }

    public void SetTaxDetails(string? hsnCode, decimal? gstRatePercent)
    {
        HsnCode = hsnCode;
        GstRatePercent = gstRatePercent;
    }

    /// <summary>
    /// The single write path for the Aliases/Part No/Barcode fields. A blank part
    /// number/barcode becomes null, while <see cref="Aliases"/> stays exactly as typed.
    /// </summary>
    public void SetIdentifiers(string? aliases, string? partNumber, string? barcode)
    {
        Aliases = aliases;
        PartNumber = Clean(partNumber);
        Barcode = Clean(barcode);
    }

    /// <summary>
    /// Shared normalization for the two code-like identifier fields: blank (empty or
    /// whitespace) normalizes to null, anything else is trimmed.
    /// </summary>
    private static string? Clean(string? code) => string.IsNullOrWhiteSpace(code) ? null : code.Trim();

    /// <summary>Sets (or clears, with null) the parent stock group.</summary>
    public void SetItemGroup(Guid? itemGroupId) => ItemGroupId = itemGroupId;

    /// <summary>
    /// Only the unit id changes; the alternate unit's conversion factor is kept as it was, so it
    /// keeps its old meaning against the new base unit.
    /// </summary>
    public void ChangeUnit(Guid unitId) => UnitId = Guard.AgainstEmpty(unitId);

    /// <summary>
    /// Sets the free-form Description; blank becomes null, anything else is trimmed.
    /// </summary>
    public void SetDescription(string? description) => Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();

    /// <summary>
    /// Sets the MRP print/lookup price and the reorder-alert threshold; neither may be
    /// negative. Zero MRP means "not set" and is stored as null.
    /// </summary>
    public void SetRetailLimits(decimal? mrp, decimal reorderLevel)
    {
        // A null MRP compares false against 0 and passes, then is stored as null like a zero MRP.
        if (mrp < 0) throw new ArgumentOutOfRangeException(nameof(mrp), "MRP cannot be negative.");
        if (reorderLevel < 0) throw new ArgumentOutOfRangeException(nameof(reorderLevel), "Reorder level cannot be negative.");
        // Zero and null both end up as null, e.g. mrp 0 stores null and mrp 120 stores 120.
        Mrp = mrp > 0 ? mrp : null;
        // Only the reorder level changes here; MinimumStock is not rechecked against it, so the
        // "minimum not above reorder level" rule is enforced only by SetStockLevels.
        ReorderLevel = reorderLevel;
    }

    /// <summary>
    /// Sets the reorder point (<see cref="ReorderLevel"/>), the minimum floor
    /// (<see cref="MinimumStock"/>) and the quantity to reorder
    /// (<see cref="ReorderQuantity"/>). All three must be non-negative, and with a
    /// non-zero reorder point the minimum stock may not be above it.
    /// </summary>
    public void SetStockLevels(decimal reorderLevel, decimal minimumStock, decimal reorderQuantity)
    {
        if (reorderLevel < 0) throw new ArgumentOutOfRangeException(nameof(reorderLevel), "Reorder level cannot be negative.");
        if (minimumStock < 0) throw new ArgumentOutOfRangeException(nameof(minimumStock), "Minimum stock cannot be negative.");
        if (reorderQuantity < 0) throw new ArgumentOutOfRangeException(nameof(reorderQuantity), "Reorder quantity cannot be negative.");
        // A zero reorder level means "no threshold", so any minimum is allowed then; e.g. level 0
        // with minimum 5 passes, level 3 with minimum 5 throws.
        if (reorderLevel > 0 && minimumStock > reorderLevel)
            throw new ArgumentOutOfRangeException(nameof(minimumStock), "Minimum stock cannot be above the reorder level.");

        ReorderLevel = reorderLevel;
        MinimumStock = minimumStock;
        ReorderQuantity = reorderQuantity;
    }

    /// <summary>
    /// Sets (or clears, with a null unit) the item's secondary unit and its conversion
    /// factor to the primary <see cref="UnitId"/> — a set unit requires a positive factor.
    /// </summary>
    public void SetAlternateUnit(Guid? alternateUnitId, decimal? conversionFactor)
    {
        if (alternateUnitId is null)
        {
            AlternateUnitId = null;
            AlternateUnitConversionFactor = null;
            return;
        }
        // Matches both null and values like 0 or -1; a factor given with a null unit is silently
        // dropped by the branch above.
        if (conversionFactor is null or <= 0)
            throw new ArgumentOutOfRangeException(nameof(conversionFactor), "A positive conversion factor is required when an alternate unit is set.");
        AlternateUnitId = alternateUnitId;
        AlternateUnitConversionFactor = conversionFactor;
    }

    /// <summary>
    /// Writes every market field verbatim, including Description, without the trimming that
    /// SetDescription applies, and sets Category and StockCategoryId independently, unlike
    /// SetCategory.
    /// </summary>
    public void SetMarketFields(
        string? uanCode,
        string? productType,
        string? category,
        Guid? stockCategoryId,
        decimal? moq,
        string? material,
        decimal? netWeight,
        decimal? grossWeight,
        string? leadTime,
        string? description)
    {
        UanCode = uanCode;
        ProductType = productType;
        Category = category;
        StockCategoryId = stockCategoryId;
        Moq = moq;
        Material = material;
        NetWeight = netWeight;
        GrossWeight = grossWeight;
        LeadTime = leadTime;
        Description = description;
    }

    /// <summary>Deactivates this item.</summary>
    public void Deactivate() => IsActive = false;

    /// <summary>Reactivates this item.</summary>
    public void Activate() => IsActive = true;

    /// <summary>
    /// Sets (or clears, with null) the linked <see cref="StockCategory"/>. The
    /// denormalised <see cref="Category"/> name and <paramref name="productType"/> are
    /// only overwritten when a non-blank value is supplied.
    /// </summary>
    public void SetCategory(Guid? stockCategoryId, string? categoryName = null, string? productType = null)
    {
        // The link is always replaced, even with null, while the name fields below are
        // conditional.
        StockCategoryId = stockCategoryId;
        // Only overwrites when there's something to write — a bare "unlink this item"
        // (stockCategoryId = null, no name) keeps the free-text record of what it was.
        if (!string.IsNullOrWhiteSpace(categoryName)) Category = categoryName;
        if (!string.IsNullOrWhiteSpace(productType)) ProductType = productType;
    }
}
