
/*
 * Immutable records that carry one flash report's figures: money outside, post-dated vouchers,
 * stock, bills by hour and sales margin.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>Owner view of money outside — receivables + payables + bank balance.</summary>
public record FlashPositionDto(DateOnly AsOn, decimal Receivables, int ReceivableParties,
    decimal Payables, int PayableParties, decimal CustomerAdvances, List<FlashBankDto> Banks, decimal BankTotal);

/// <summary>
/// Bank is nullable, so a post-dated voucher may carry no bank; MoneyIn gives the direction of
/// Amount.
/// </summary>
public record FlashPostDatedDto(DateOnly Date, string VoucherType, string Number, string Party,
    string? Bank, decimal Amount, bool MoneyIn);

/// <summary>
/// ValueAtCost is nullable, so a stock snapshot can leave out the cost value.
/// </summary>
public record FlashStockDto(int ItemsInStock, decimal Quantity, decimal ValueAtSellingPrice, decimal? ValueAtCost, int ItemsBelowZero);

public record FlashHourDto(int Hour, string Label, int Bills, decimal Amount);

public record FlashMarginDto(decimal NetSalesWithoutTax, decimal Cost, decimal Margin, decimal MarginPercent);
