namespace BranoRel.Application.Features.OrderPayments;

/// <summary>
/// Stock-line shape: item, quantity, rate and amount.
/// </summary>
public record OrderLineSnapshot(
    Guid StockItemId,
    decimal Quantity,
    decimal Rate,
    decimal Amount);
