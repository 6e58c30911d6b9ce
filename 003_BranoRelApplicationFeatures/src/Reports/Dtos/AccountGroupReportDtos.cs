/*
 * Immutable records carrying report results: an as-of-date cash/bank summary, an account group
 * summary and a single group's vouchers over a date range.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

public record CashBankSummaryDto(
    DateOnly AsOfDate,
    IReadOnlyList<CashBankSummaryLineDto> Lines,
    decimal TotalDebit,
    decimal TotalCredit);

/// <summary>
/// ParentGroupId and Depth let this flat list of lines still convey the group hierarchy.
/// </summary>
public record AccountGroupSummaryLineDto(
    Guid GroupId,
    string GroupName,
    Guid? ParentGroupId,
    int Depth,
    GroupNature Nature,
    decimal Debit,
    decimal Credit);

public record AccountGroupSummaryDto(
    DateOnly AsOfDate,
    IReadOnlyList<AccountGroupSummaryLineDto> Lines,
    decimal TotalDebit,
    decimal TotalCredit);

/// <summary>
/// Unlike the summaries, this covers a FromDate to ToDate range and carries one Total rather than
/// separate debit and credit totals.
/// </summary>
public record GroupVouchersDto(
    DateOnly FromDate,
    DateOnly ToDate,
    Guid GroupId,
    string GroupName,
    IReadOnlyList<VoucherRegisterLineDto> Lines,
    decimal Total);
