namespace BranoRel.Application.Features.EntryAlerts;

/// <summary>
/// One line as typed on the entry screen. Sent by the screen; never returned.
/// DiscountPercent defaults to zero when omitted.
/// </summary>
public sealed record EntryAlertLine(
    Guid StockItemId, decimal Quantity, decimal Rate, decimal DiscountPercent = 0m);
