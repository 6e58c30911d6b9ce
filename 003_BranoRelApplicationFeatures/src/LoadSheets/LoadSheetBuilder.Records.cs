using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// Clean-room build of the load sheet report from raw source rows.
/// </summary>
public static partial class LoadSheetBuilder
{
    /// <summary>
    /// A voucher's own data: header fields plus its optional item lines. <see cref="ValueFromItems"/>
    /// records whether the amount/qty should be derived from the lines or taken from the header.
    /// </summary>
    public sealed partial record Bill;

    /// <summary>One bill line's stock item, quantity and amount.</summary>
    public sealed record BillItem(Guid StockItemId, decimal Quantity, decimal Amount);

    /// <summary>The stock item's presentation needed by the report (the consolidated-items block).</summary>
    public sealed record ItemInfo(
        Guid Id, string Name, string? Code, string? GroupName, string UnitName,
        string? AltUnitName, decimal? AltFactor, decimal UnitWeight, decimal GstRate = 0m);

    /// <summary>The built report: the bills block, the consolidated-items block and the totals.</summary>
    public sealed record LoadSheetContent(
        List<LoadSheetBillDto> Bills, List<LoadSheetItemDto> Items, LoadSheetTotalsDto Totals);
}
