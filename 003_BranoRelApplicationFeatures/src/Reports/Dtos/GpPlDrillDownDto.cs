namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Drill-down of one GP / P&amp;L cell: the ledgers that make up one head over one period, and the
/// same ledgers grouped by account group. TotalAmount is the sum of the listed ledgers' Net.
/// </summary>
public record GpPlDrillDownDto(
    string HeadKey,
    string HeadName,
    string FromColumnLabel,
    string ToColumnLabel,
    DateOnly FromDate,
    DateOnly ToDate,
    decimal TotalAmount,
    IReadOnlyList<GpPlDrillDownLedgerDto> Ledgers,
    IReadOnlyList<GpPlDrillDownGroupDto> Groups);

/// <summary>One ledger of a drill-down; Net carries the head's sign convention.</summary>
public record GpPlDrillDownLedgerDto(
    Guid LedgerId,
    string LedgerName,
    string GroupName,
    decimal OpeningBalance,
    decimal Debit,
    decimal Credit,
    decimal Net,
    int VouchersCount);

/// <summary>One account group of a drill-down with its ledgers and their summed figures.</summary>
public record GpPlDrillDownGroupDto(
    Guid GroupId,
    string GroupName,
    string? ParentGroupName,
    decimal Net,
    decimal Debit,
    decimal Credit,
    int LedgersCount,
    int VouchersCount,
    IReadOnlyList<GpPlDrillDownLedgerDto> Ledgers);
