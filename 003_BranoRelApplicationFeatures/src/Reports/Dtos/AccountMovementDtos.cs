using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>Tek sayfa dönem özeti — açılış / kapanış / borç / alacak toplamları.</summary>
public record AccountMovementSummaryDto(
    decimal             OpeningBalance,
    BalanceType         OpeningBalanceType,
    decimal             Debit,
    decimal             Credit,
    decimal             ClosingBalance,
    BalanceType         ClosingBalanceType,
    int                 VoucherCount,
    int                 LedgerCount,
    DateOnly?           LastEntryDate,
    decimal             AverageMonthlyDebit,
    decimal             AverageMonthlyCredit);

/// <summary>Ay-by-ay satır — aylık net hareket karşılaştırma grafiği için.</summary>
public record AccountMovementMonthDto(
    int             Year,
    int             Month,
    string          Label,
    DateOnly        FromDate,
    DateOnly        ToDate,
    int             VoucherCount,
    decimal         Debit,
    decimal         Credit,
    decimal         ClosingBalance,
    BalanceType     ClosingBalanceType);

/// <summary>Fiş türüne göre kırılım — tip dağılımı donut grafiği için.</summary>
public record AccountMovementVoucherTypeDto(
    string              VoucherTypeName,
    VoucherCategory     Category,
    int                 VoucherCount,
    decimal             Debit,
    decimal             Credit);
