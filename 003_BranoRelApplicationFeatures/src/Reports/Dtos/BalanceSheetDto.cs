using System;
using System.Collections.Generic;
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Assets and liabilities are kept as separate line lists with their own totals. The current-year
/// profit and the opening P&amp;L balance are also carried separately, not folded into one figure.
/// The two optional trailing parameters default to zero and false, so a caller that leaves them out
/// gets a sheet with no opening balance and ledger-sourced inventory.
/// </summary>
public record BalanceSheetDto(
    DateOnly AsOfDate,
    IReadOnlyList<BalanceSheetLineDto> Assets,
    decimal TotalAssets,
    IReadOnlyList<BalanceSheetLineDto> Liabilities,
    decimal NetProfitForPeriod,
    decimal TotalLiabilities,
    /// <summary>
    /// Balance b/d of the P&amp;L Account carried SEPARATELY from
    /// <see cref="NetProfitForPeriod"/>. Indian-accounting convention is
    /// that opening-year net profit/loss lives as its own line item
    /// ("Balance b/d"), NOT inside the year's net-profit number:
    ///   closing  = openingProfitLoss + currentYearNetProfit
    /// So <see cref="NetProfitForPeriod"/> here is the CURRENT YEAR only
    /// (Income − Expense for the period start..asOf), and this field
    /// carries the opening P&amp;L balance. Zero when the period starts at
    /// (or before) the books' earliest activity — then NetProfitForPeriod
    /// is the entire profit/loss and nothing changes.
    /// </summary>
    decimal OpeningProfitLoss = 0m,
    /// <summary>
    /// True when the Inventory asset line was sourced from the STOCK-LEDGER
    /// roll-up (closing qty x closing rate, FIFO/AVG) rather than the account
    /// ledger net. Drives the UI hint that the two intentionally differ.
    /// </summary>
    bool StockFromLedger = false);
