/*
 * Immutable records carry a dealer quantity sales analysis report: a header record holds the
 * period, month labels, group names and column totals, and it contains one line record per dealer.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// The current-month figures are optional, so a caller that omits them gets zero quantities, a null
/// achievement and the status "NotRated".
/// </summary>
public record DealerQtySalesAnalysisLineDto(
    Guid LedgerId,
    string DealerName,
    decimal YearlyExpectedAvgCapacity,
    decimal ThisMonthExpectedCapacity,
    IReadOnlyList<decimal> MonthlyQuantities,
    decimal TotalQuantity,
    decimal CurrentMonthRunningQuantity = 0m,
    decimal ProjectedMonthQuantity = 0m,
    decimal? AchievementPercent = null,
    string Status = "NotRated"
);

/// <summary>
/// When omitted, the day counts stay zero and the on-track threshold defaults to 90 percent.
/// </summary>
public record DealerQtySalesAnalysisDto(
    DateOnly FromDate,
    DateOnly ToDate,
    IReadOnlyList<string> MonthLabels,
    string AccountGroupName,
    string ItemGroupName,
    decimal GrowthPercent,
    DateOnly LastFinancialYearFrom,
    DateOnly LastFinancialYearTo,
    string CurrentMonthLabel,
    IReadOnlyList<DealerQtySalesAnalysisLineDto> Dealers,
    IReadOnlyList<decimal> MonthlyTotals,
    decimal GrandTotalQuantity,
    decimal TotalYearlyExpectedAvgCapacity,
    decimal TotalThisMonthExpectedCapacity,
    int DaysElapsed = 0,
    int DaysInMonth = 0,
    decimal OnTrackThresholdPercent = 90m,
    decimal TotalCurrentMonthRunningQuantity = 0m,
    decimal TotalProjectedMonthQuantity = 0m
);
