/*
 * Defines an immutable record carrying one company's cash day-close summary for a single date:
 * counts, sales by payment method, cash movements and reconciliation totals, which it stores
 * without calculating.
 */
namespace BranoRel.Application.Features.Pos.Dtos;

using System;
using BranoRel.Domain.Entities.Pos;

/// <summary>
/// As a positional record, it compares every field by value. Only Remarks may be null, and the
/// Status type comes from the domain layer.
/// </summary>
public record CashDayCloseDto(
    Guid Id,
    Guid CompanyId,
    DateOnly Date,
    string DayCloseNumber,
    DateTimeOffset ClosedAtUtc,
    string ClosedBy,
    DayCloseStatus Status,
    int TotalShiftsCount,
    int TotalBillsCount,
    decimal TotalOpeningFloat,
    decimal TotalCashSales,
    decimal TotalCardSales,
    decimal TotalUpiSales,
    decimal TotalOtherSales,
    decimal TotalSales,
    decimal TotalCashRefunds,
    decimal TotalCashPaidIn,
    decimal TotalCashPaidOut,
    decimal TotalExpectedCash,
    decimal TotalActualCash,
    decimal TotalDifference,
    decimal CashHandoverOrBankDeposit,
    decimal ClosingCashCarriedForward,
    string? Remarks);
