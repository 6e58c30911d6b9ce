using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Inventory;

/// <summary>
/// The supported barcode symbologies.
/// </summary>
public static class BarcodeSymbologies
{
    public const string Ean13 = "EAN-13";
    public const string Code128 = "Code-128";

    public static readonly string[] All = [Ean13, Code128];
}

/// <summary>How codes are organised into groups, schemes, and distinct sequences.</summary>
public static class BarcodeStrategies
{
    /// <summary>A strict count across all items sharing a (symbology, prefix) pair.</summary>
    public const string Sequential = "Sequential";

    public const string GroupWise = "GroupWise";

    /// <summary>
    /// Every distinct combination of stock group and category maintains its own independent count from 1.
    /// </summary>
    public const string Combination = "Combination";

    /// <summary>
    /// Combination is listed first, but BarcodeGenerationSetting still defaults to Sequential.
    /// </summary>
    public static readonly string[] All = [Combination, Sequential, GroupWise];
}

/// <summary>
/// The store's barcode algorithm
/// — a single per-company record rather than an append-only log: one algorithm applies
/// to the whole store, and the only history worth keeping lives elsewhere
/// (<see cref="BarcodeSequence"/>'s counter as-is, <see cref="IssuedBarcode"/>'s one row per
/// physical tag for the reprint/staleness audit) rather than as a separate "algorithm
/// history" table. Changing the prefix mid-stream only affects codes generated after the
/// change — each scope's counter keeps going where it left off rather than restarting, so
/// the already-printed-and-issued codes stay distinct from every new one.
/// </summary>
public class BarcodeGenerationSetting : BaseEntity, ICompanyScoped
{
    public const int PrefixMax = 20;
    
    // EAN-13 Base Prefix can be up to 7 digits.
    public const int EanPrefixMinLength = 2;
    public const int EanPrefixMaxLength = 7;
    public const string DefaultEanPrefix = "890";

    public const string DefaultCode128Prefix = "ERP";

    /// <summary>
    /// The upper limit for group and category code widths. Update clamps those widths to the range
    /// 1..3.
    /// </summary>
    public const int MaxMasterCodeWidth = 3;
    /// <summary>
    /// Update clamps the item code width to the range 1..9.
    /// </summary>
    public const int MaxItemCodeWidth = 9;
    public const int DefaultCodeWidth = 3;

    public Guid CompanyId { get; private set; }
    public string Symbology { get; private set; } = BarcodeSymbologies.Ean13;
    public string Strategy { get; private set; } = BarcodeStrategies.Sequential;

    /// <summary>
    /// For <see cref="BarcodeSymbologies.Ean13"/>, a 2 to 7 digit numeric prefix.
    /// </summary>
    public string Prefix { get; private set; } = DefaultEanPrefix;

    /// <summary>For <see cref="BarcodeSymbologies.Code128"/>, a short, free-form tag (default "ERP").</summary>
    public string Code128Prefix { get; private set; } = DefaultCode128Prefix;

    public bool AutoGenerateOnCreate { get; private set; } = true;

    public int GroupCodeWidth { get; private set; } = DefaultCodeWidth;
    public int CategoryCodeWidth { get; private set; } = DefaultCodeWidth;
    public int ItemCodeWidth { get; private set; } = DefaultCodeWidth;

    private BarcodeGenerationSetting() { /* EF */ }

    public BarcodeGenerationSetting(Guid companyId)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
    }

    /// <summary>
    /// Symbology, strategy and both prefixes are stored exactly as given, with no check against
    /// BarcodeSymbologies.All or BarcodeStrategies.All. A null width leaves the current width in
    /// place, and a value outside the range is clamped instead of rejected.
    /// </summary>
    public void Update(
        string symbology, 
        string strategy, 
        string prefix, 
        string code128Prefix, 
        bool autoGenerateOnCreate,
        int? groupCodeWidth = null,
        int? categoryCodeWidth = null,
        int? itemCodeWidth = null)
    {
        Symbology = symbology;
        Strategy = strategy;
        Prefix = prefix;
        Code128Prefix = code128Prefix;
        AutoGenerateOnCreate = autoGenerateOnCreate;
        
        if (groupCodeWidth.HasValue)
            GroupCodeWidth = Math.Clamp(groupCodeWidth.Value, 1, MaxMasterCodeWidth);
        if (categoryCodeWidth.HasValue)
            CategoryCodeWidth = Math.Clamp(categoryCodeWidth.Value, 1, MaxMasterCodeWidth);
        if (itemCodeWidth.HasValue)
            ItemCodeWidth = Math.Clamp(itemCodeWidth.Value, 1, MaxItemCodeWidth);
    }

    /// <summary>
    /// How many digits still remain for codes once prefix, and Group and Category codes have taken their
    /// share of the EAN-13 body. Negative means the current prefix alone
    /// outgrows what EAN-13 can carry.
    /// </summary>
    public int EanCombinationDigits => 12 - Prefix.Length - GroupCodeWidth - CategoryCodeWidth;

    /// <summary>
    /// Whether switching from <paramref name="other"/> to this setting actually produces
    /// different codes going forward.
    /// </summary>
    public bool MakesDifferentCodesThan(BarcodeGenerationSetting other) =>
        Symbology != other.Symbology
        || Strategy != other.Strategy
        || (Symbology == BarcodeSymbologies.Ean13 ? Prefix != other.Prefix : Code128Prefix != other.Code128Prefix)
        || (Strategy == BarcodeStrategies.Combination && 
            (GroupCodeWidth != other.GroupCodeWidth || CategoryCodeWidth != other.CategoryCodeWidth || ItemCodeWidth != other.ItemCodeWidth));

    /// <summary>
    /// A copy of this setting — used when the current algorithm must be held aside before
    /// <see cref="Update"/> mutates this same entity instance in place.
    /// </summary>
    public BarcodeGenerationSetting Copy()
    {
        var copy = new BarcodeGenerationSetting(CompanyId);
        copy.Update(
            Symbology, 
            Strategy, 
            Prefix, 
            Code128Prefix, 
            AutoGenerateOnCreate, 
            GroupCodeWidth, 
            CategoryCodeWidth, 
            ItemCodeWidth);
        return copy;
    }
}
