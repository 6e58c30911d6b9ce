namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>Resolved Trading P&amp;L group-cost configuration — the set of ledger
/// ids treated as trading-group cost, and whether the company has that
/// configuration at all.</summary>
public sealed record TradingPlGroupCostDto(IReadOnlyList<Guid> LedgerIds, bool IsConfigured);
