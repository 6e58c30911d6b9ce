/*
 * Holds a stock movement analysis over one date range: summary, party, voucher-type and monthly
 * breakdowns, plus line items.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// StockCategoryId sits last because an optional parameter must follow the required ones.
/// </summary>
public record MovementAnalysisDto(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? StockItemId,
    Guid? StockGroupId,
    string ScopeName,
    string UnitSymbol,
    bool   SameUnit,
    MovementAnalysisSummaryDto          Summary,
    IReadOnlyList<MovementByPartyDto>   InwardByParty,
    IReadOnlyList<MovementByPartyDto>   OutwardByParty,
    IReadOnlyList<MovementByVoucherTypeDto> ByVoucherType,
    IReadOnlyList<MovementByMonthDto>   ByMonth,
    IReadOnlyList<StockMovementLineDto> Items,
    Guid? StockCategoryId = null
);
