/*
 * Immutable records holding the results of two reports, account group ageing as of a date and item
 * profitability over a date range; they carry data only, with no logic.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One ledger's ageing row, whose total pairs an amount with a BalanceType instead of a signed
/// value.
/// </summary>
public record AccountGroupAgeingLineDto(
    Guid LedgerId,
    string LedgerName,
    string GroupName,
    decimal TotalAmount,
    BalanceType TotalBalanceType,
    IReadOnlyList<AccountGroupAgeingBucketDto> Buckets
);

public record AccountGroupAgeingDto(
    DateOnly AsOfDate,
    Guid RootAccountGroupId,
    string RootAccountGroupName,
    IReadOnlyList<string> BucketLabels,
    IReadOnlyList<AccountGroupAgeingLineDto> Lines,
    decimal TotalDebit,
    decimal TotalCredit
);

/// <summary>
/// ItemGroupId and ItemGroupName are nullable, so an item line may carry no group.
/// </summary>
public record ItemProfitabilityLineDto(
    Guid StockItemId,
    string ItemName,
    string UnitSymbol,
    decimal QuantitySold,
    decimal SalesValue,
    decimal Cogs,
    decimal GrossProfit,
    decimal GrossProfitPercent,
    Guid? ItemGroupId,
    string? ItemGroupName
);

public record ItemProfitabilityDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<ItemProfitabilityLineDto> Lines,
    decimal TotalSalesValue,
    decimal TotalCogs,
    decimal TotalGrossProfit,
    decimal GrossProfitPercent
);
