using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Projection of a stock-bucket ledger for the valuation-history screen.
/// </summary>
public record StockLedgerSummaryDto(
    Guid LedgerId,
    string LedgerName,
    Guid AccountGroupId,
    string AccountGroupName,
    decimal OpeningBalance,
    BalanceType OpeningBalanceType,
    decimal CurrentBalance,
    int EntryCount);
