/*
 * Immutable records for group statement output: a cash-bank result with lines, per-company totals
 * and one overall total, plus shapes for extra list columns and ranked rows.
 */
namespace BranoRel.Application.Features.GroupCompanies;

public record GroupCashBankDto(
    GroupReportHeaderDto Header,
    IReadOnlyList<GroupStatementLineDto> Lines,
    IReadOnlyList<decimal> CompanyTotals,
    decimal Total);

public record GroupListExtraColumnDto(string Key, string Label, string Kind);

public record GroupRankedRowDto(
    int Rank,
    string Name,
    string? Detail,
    IReadOnlyList<decimal> Amounts,
    decimal Total,
    IReadOnlyList<decimal> Extras);
