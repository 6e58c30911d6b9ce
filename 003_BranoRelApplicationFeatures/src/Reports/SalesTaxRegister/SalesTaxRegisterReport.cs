/*
 * Defines immutable records for sales tax register rows at two levels, a single bill and a day
 * within a series, each with a per-rate cell list and totals.
 */
namespace BranoRel.Application.Features.Reports.SalesTaxRegister;

public record SalesTaxRegisterBillDto(
    Guid VoucherId,
    DateOnly Date,
    string BillNo,
    string Series,
    string PartyName,
    string? Gstin,
    string GstType,
    string? State,
    IReadOnlyList<SalesTaxRateCellDto> Cells,
    decimal TotalTaxable,
    decimal TotalTax,
    decimal BillAmount);

/// <summary>
/// Starting and ending bill numbers are nullable, so a day row can have a bill count without a bill
/// range.
/// </summary>
public record SalesTaxRegisterDayDto(
    DateOnly Date,
    string Series,
    string? StartingBillNo,
    string? EndingBillNo,
    int BillCount,
    IReadOnlyList<SalesTaxRateCellDto> Cells,
    decimal TotalTaxable,
    decimal TotalTax,
    decimal BillAmount);
