namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// A ranked list report across the group's member companies, with a main column, optional extra
/// columns, per-company totals and a grand total.
/// </summary>
public record GroupRankedListDto(
    GroupReportHeaderDto Header,
    string Title,
    string MainLabel,
    string MainKind,
    IReadOnlyList<GroupListExtraColumnDto> ExtraColumns,
    IReadOnlyList<GroupRankedRowDto> Rows,
    IReadOnlyList<decimal> CompanyTotals,
    decimal Total);
