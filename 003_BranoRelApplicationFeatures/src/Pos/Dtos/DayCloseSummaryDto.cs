/*
 * Holds one date's shift counts and money totals, along with an optional existing close and the
 * shifts themselves.
 */
using System;

namespace BranoRel.Application.Features.Pos.Dtos;

/// <summary>
/// ExistingClose and Shifts default to null, so callers may leave them out and readers must check
/// for null.
/// </summary>
public record DayCloseSummaryDto(
    DateOnly Date,
    int TotalShiftsCount,
    int OpenShiftsCount,
    int ClosedShiftsCount,
    int TotalBillsCount,
    decimal TotalOpeningFloat,
    decimal TotalCashSales,
    decimal TotalCardSales,
    decimal TotalUpiSales,
    decimal TotalOtherSales,
    decimal TotalSales,
    decimal TotalCashRefunds,
    decimal TotalExpectedCash,
    decimal TotalActualCash,
    decimal TotalDifference,
    bool IsAlreadyClosed,
    CashDayCloseDto? ExistingClose = null,
    System.Collections.Generic.IReadOnlyList<CashierShiftDto>? Shifts = null
);
