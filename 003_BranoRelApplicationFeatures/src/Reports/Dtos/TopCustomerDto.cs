/*
 * Shapes top-customer report results: ledger-keyed amount and count entries, listed per date range
 * or per month and year range together.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Each entry is keyed by LedgerId, not Name.
/// </summary>
public record TopCustomerDto(
    Guid     LedgerId,
    string   Name,
    decimal  Amount,
    int      Count
);

/// <summary>
/// DateOnly bounds carry no time of day.
/// </summary>
public record TopCustomersDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<TopCustomerDto> Items
);

// One DTO combining two date windows (Month + Year)
public record TopCustomersMonthAndYearDto(
    DateOnly  MonthFromDate,
    DateOnly  MonthToDate,
    IReadOnlyList<TopCustomerDto> MonthItems,
    DateOnly  YearFromDate,
    DateOnly  YearToDate,
    IReadOnlyList<TopCustomerDto> YearItems
);
