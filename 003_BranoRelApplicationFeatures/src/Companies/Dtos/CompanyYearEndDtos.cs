using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.Companies.Dtos;

// ─────────────────────────────────────────────────────────────────
//  Request
// ─────────────────────────────────────────────────────────────────
public record SplitCompanyYearEndRequestDto(
    string NewCompanyName,
    DateOnly SplitFromDate,
    DateOnly? BooksBeginningFrom = null,
    string RetainedEarningsLedgerName = "Reserves & Surplus",
    bool CopyMasterPreferences = true);

// ─────────────────────────────────────────────────────────────────
//  Result: what was cloned, what was rolled over
// ─────────────────────────────────────────────────────────────────
public record SplitCompanyYearEndResultDto(
    Guid SourceCompanyId,
    string SourceCompanyName,
    Guid NewCompanyId,
    string NewCompanyName,
    int GroupsClonedCount,
    int LedgersClonedCount,
    int StockItemsClonedCount,
    int VoucherTypesClonedCount,
    int UnitsClonedCount,
    decimal TotalClosingProfitLossRolledOver,
    string Message,
    int VouchersCarriedForward = 0,
    decimal StockValueChangeInProfit = 0m);

// ─────────────────────────────────────────────────────────────────
//  Purge preview — what would be deleted if we ran the hard-purge
// ─────────────────────────────────────────────────────────────────
public record PurgePreviewDto(
    Guid CompanyId,
    string CompanyName,
    DateOnly CutOffDate,
    int VouchersCountToPurge,
    DateOnly? EarliestVoucherDate,
    DateOnly? LatestVoucherDate,
    Dictionary<string, int> VoucherTypeBreakdown,
    int LedgersCount,
    int StockItemsCount);
