/*
 * Immutable records that carry voucher report data: per-voucher debit pairs from Tally and the
 * ERP, per-category totals and date ranges, monthly counts and amounts, and duplicate groups
 * rolled up into one cleanup result.
 */
namespace BranoRel.Application.Features.TallyImport.Dtos;

public record TallyValueDifferenceDto(
    string VoucherTypeName,
    string VoucherNumber,
    DateOnly VoucherDate,
    decimal TallyDebit,
    decimal ErpDebit,
    string? TallyGuid = null);

public record TallyVoucherCategorySummaryDto(
    string CategoryName,
    int Count,
    decimal TotalDebitAmount,
    decimal TotalCreditAmount,
    DateOnly? EarliestDate,
    DateOnly? LatestDate);

public record TallyMonthlyTimelineDto(
    string YearMonth,
    int VoucherCount,
    decimal TotalAmount);

/// <summary>
/// Each group is identified by voucher type name, date and number, and holds one kept voucher id
/// plus the ids listed as cancelled.
/// </summary>
public record DuplicateVoucherGroupDto(
    string VoucherTypeName,
    DateOnly VoucherDate,
    string VoucherNumber,
    Guid KeptVoucherId,
    IReadOnlyList<Guid> CancelledVoucherIds);

public record DuplicateVoucherCleanupResultDto(
    bool DryRun,
    int TotalVouchersScanned,
    int GroupsWithDuplicates,
    int VouchersCancelled,
    IReadOnlyList<DuplicateVoucherGroupDto> Groups,
    int UnnumberedVouchersSkipped);
