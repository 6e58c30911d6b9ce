/*
 * Immutable records carrying report figures for sales totals, a per-tender-mode breakdown and a
 * cash balance; none holds logic.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Positional record whose many decimal parameters share one type, so a swapped argument still
/// compiles.
/// </summary>
public record FlashSalesDto(
    int Bills, decimal GrossSales, decimal Discount,
    decimal TaxableValue, decimal Tax, decimal OtherCharges, decimal RoundOff, decimal NetSales,
    int ReturnBills, decimal Returns, decimal NetAfterReturns,
    decimal AverageBillValue, decimal QuantitySold, int ItemLinesSold,
    int Customers, int CancelledBills);

/// <summary>
/// Local and Interstate default to zero when a caller omits them.
/// </summary>
public record FlashTenderDto(string Mode, int Bills, decimal Amount, decimal SharePercent,
    decimal Local = 0, decimal Interstate = 0);

/// <summary>Cash balance — opening + cash in − cash out = closing.</summary>
public record FlashCashDto(decimal Opening, decimal CashIn, decimal CashOut, decimal Closing);
