/*
 * Carries a group stock report as one immutable positional record: a header, item rows, and
 * per-company and total figures.
 */
namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Each total is a separate constructor argument; the record never derives it from the matching
/// company list.
/// </summary>
public record GroupStockSummaryDto(
    GroupReportHeaderDto Header,
    IReadOnlyList<GroupStockItemDto> Items,
    IReadOnlyList<decimal> CompanyOpeningValues,
    IReadOnlyList<decimal> CompanyInwardValues,
    IReadOnlyList<decimal> CompanyOutwardValues,
    IReadOnlyList<decimal> CompanyClosingValues,
    decimal TotalOpeningValue,
    decimal TotalInwardValue,
    decimal TotalOutwardValue,
    decimal TotalClosingValue);
