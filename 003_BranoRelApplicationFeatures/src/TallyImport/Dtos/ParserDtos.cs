namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// A single component line of a Stock-Item-side BOM produced by the Tally
/// XML parser.
/// </summary>
public record ParsedTallyBomComponent(
    string ComponentItemName,
    decimal Quantity,
    string? UnitSymbol = null);

/// <summary>
/// One BOM (bill-of-quantities) declared on a Stock Item.
/// </summary>
public record ParsedTallyBom(
    string Name,
    decimal OutputQuantity,
    IReadOnlyList<ParsedTallyBomComponent> Components);

/// <summary>
/// A stock item as Tally sees it — flattened from &lt;STOCKITEM&gt;.
///
/// <list type="bullet">
///   <item><description><paramref name="OpeningQtyWasNegative"/>: true when Tally exported a negative opening balance.</description></item>
///   <item><description><paramref name="StockGroupName"/>: the stock group the item belongs to.</description></item>
///   <item><description><paramref name="Boms"/>: the BOM(s) declared on the item.</description></item>
/// </list>
/// </summary>
public record ParsedTallyStockItem(
    string Name,
    string BaseUnitSymbol,
    decimal OpeningQty,
    decimal OpeningRate,
    string? HsnCode,
    decimal? GstRatePercent,
    bool OpeningQtyWasNegative = false,
    string? StockGroupName = null,
    IReadOnlyList<ParsedTallyBom>? Boms = null,
    string? TallyGuid = null,
    string? CostingMethodText = null,
    string? StandardCostsJson = null,
    string? Aliases = null,
    string? PartNumber = null,
    string? Description = null,
    decimal? Mrp = null);

/// <summary>
/// One voucher type from a Tally VOUCHERTYPE master.
/// </summary>
public record ParsedTallyVoucherType(
    string Name,
    string ParentName,
    string NumberingMethod,
    int StartingNumber = 1,
    bool IsActive = true,
    string? Prefix = null,
    string? Suffix = null);
