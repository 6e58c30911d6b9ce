/*
 * Immutable ratio-report records: a header, from and as-on dates, and rows that each carry
 * nullable values plus a nullable group value.
 */
namespace BranoRel.Application.Features.GroupCompanies;

public record GroupRatioRowDto(
    string Key,
    string Label,
    string Kind,
    IReadOnlyList<decimal?> Values,
    decimal? GroupValue);

public record GroupRatiosDto(
    GroupReportHeaderDto Header,
    DateOnly FromDate,
    DateOnly AsOnDate,
    IReadOnlyList<GroupRatioRowDto> Rows);
