namespace ElraTro.Desktop.Core.Orders;

/// <summary>
/// A sellable item as quick order entry sees it: a plain value that the core logic can be
/// tested against.
/// </summary>
public sealed record QuickOrderItem(
    Guid Id,
    string Name,
    decimal SalesRate,
    decimal? GstRatePercent,
    bool IsActive = true,
    string? Barcode = null,
    string? PartNumber = null,
    IReadOnlyList<string>? Aliases = null,
    bool IsFavorite = false,
    string? Unit = null);
