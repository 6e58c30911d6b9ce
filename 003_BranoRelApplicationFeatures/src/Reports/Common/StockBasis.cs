namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Which stock source a report uses: whether the stock ledgers are used, whether
/// that choice was detected automatically, and the stock ledgers involved.
/// </summary>
public sealed record StockBasis(
    bool UseLedger,
    bool IsAuto,
    IReadOnlyList<Guid> StockLedgerIds);
