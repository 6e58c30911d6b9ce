namespace BranoRel.Application.Features.EntryAlerts;

/// <summary>
/// DiscountPercent defaults to zero when omitted.
/// </summary>
public sealed record EntryAlertLine(
    Guid StockItemId, decimal Quantity, decimal Rate, decimal DiscountPercent = 0m);
