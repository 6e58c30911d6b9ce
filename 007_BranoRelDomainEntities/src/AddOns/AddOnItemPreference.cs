/*
 * Stores a company's per-item settings for a stock item: a favourite flag plus packing, unit,
 * reorder and cost specifications. Two figures are derived rather than supplied: PcsInBundle is
 * bundle weight times pieces per kilogram, and ExpectedBoxes divides that by pieces per box. The
 * constructor and UpdateSpecs both recompute them, and neither stores a blank packing type or
 * unit.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.AddOns;

/// <summary>Company-scoped favourite AddOn item preferences.</summary>
public class AddOnItemPreference : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid StockItemId { get; private set; }
    public StockItem StockItem { get; private set; } = null!;
    public bool IsFavourite { get; private set; } = true;

    // Item-level AddOn specifications
    public AddOnItemType ItemType { get; private set; } = AddOnItemType.RawMaterial;
    public decimal PcsInBox { get; private set; }
    public string PackingType { get; private set; } = "Roll";
    public decimal BundleWeight { get; private set; }
    public string Uom { get; private set; } = "Kg";
    public decimal PcsInKg { get; private set; }
    public decimal PcsInBundle { get; private set; }
    public decimal ExpectedBoxes { get; private set; }
    public decimal MinOrderLevel { get; private set; }
    public decimal StandardCostRate { get; private set; }
    public int DisplayOrder { get; private set; }

    private AddOnItemPreference() { }

    public AddOnItemPreference(
        Guid companyId,
        Guid stockItemId,
        bool isFavourite = true,
        AddOnItemType itemType = AddOnItemType.RawMaterial,
        decimal pcsInBox = 0,
        string packingType = "Roll",
        decimal bundleWeight = 0,
        string uom = "Kg",
        decimal pcsInKg = 0,
        decimal minOrderLevel = 0,
        decimal standardCostRate = 0,
        int displayOrder = 0)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        StockItemId = Guard.AgainstEmpty(stockItemId, nameof(stockItemId));
        IsFavourite = isFavourite;

        ItemType = itemType;
        PcsInBox = pcsInBox;
        // A null, empty or whitespace packing type falls back to Roll here, and a blank unit falls
        // back to Kg.
        PackingType = string.IsNullOrWhiteSpace(packingType) ? "Roll" : packingType;
        BundleWeight = bundleWeight;
        Uom = string.IsNullOrWhiteSpace(uom) ? "Kg" : uom;
        PcsInKg = pcsInKg;
        PcsInBundle = bundleWeight * pcsInKg;
        // The guard keeps a zero divisor out: weight 2.5 × 40 pcs/kg gives 100 pieces, and 100 /
        // 12 per box = 8.333… rounds to 8.33. If pieces per box or the bundle product is not
        // positive, the result is 0.
        ExpectedBoxes = pcsInBox > 0 && PcsInBundle > 0 ? Math.Round(PcsInBundle / pcsInBox, 2, MidpointRounding.AwayFromZero) : 0m;
        MinOrderLevel = minOrderLevel;
        StandardCostRate = standardCostRate;
        DisplayOrder = displayOrder;
    }

    /// <summary>
    /// With no argument the flag flips; with a value it is set to that value, so callers can force
    /// a state without reading it first.
    /// </summary>
    public void ToggleFavourite(bool? isFav = null)
    {
        IsFavourite = isFav ?? !IsFavourite;
    }

    public void UpdateSpecs(
        AddOnItemType itemType,
        decimal pcsInBox,
        string packingType,
        decimal bundleWeight,
        string uom,
        decimal pcsInKg,
        decimal minOrderLevel,
        decimal standardCostRate,
        int displayOrder)
    {
        ItemType = itemType;
        PcsInBox = pcsInBox;
        // Unlike the constructor, a blank value here keeps the current packing type and unit
        // rather than resetting them to Roll or Kg.
        PackingType = string.IsNullOrWhiteSpace(packingType) ? PackingType : packingType;
        BundleWeight = bundleWeight;
        Uom = string.IsNullOrWhiteSpace(uom) ? Uom : uom;
        PcsInKg = pcsInKg;
        PcsInBundle = bundleWeight * pcsInKg;
        ExpectedBoxes = pcsInBox > 0 && PcsInBundle > 0 ? Math.Round(PcsInBundle / pcsInBox, 2, MidpointRounding.AwayFromZero) : 0m;
        MinOrderLevel = minOrderLevel;
        StandardCostRate = standardCostRate;
        DisplayOrder = displayOrder;
    }
}
