namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Read-model DTO carrying the result of a bad-debtor aging query.
///
/// Aging-inverse semantics: this report shows debtors with outstanding > 0 whose
/// reference date is OLDER than DaysThreshold days from the as-of date.
/// A debtor who paid recently (within the threshold window) is intentionally excluded.
/// </summary>
public record BadDebtorReportDto(
    DateOnly AsOfDate,
    int DaysThreshold,
    DateOnly FromDate,
    string? AccountGroupScopeName,
    IReadOnlyList<BadDebtorLineDto> Lines,
    decimal TotalOutstanding,
    decimal MinAmount = 0m);
