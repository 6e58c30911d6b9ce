/*
 * Bundles a ledger's contact and credit terms, its company's payment settings, current balance,
 * overdue and upcoming due amounts, pending bill count and performance into one read-only result.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.PartyPortal.Dtos;

/// <summary>
/// Positional record: instances compare by value across every listed field, and the nullable fields
/// may be absent.
/// </summary>
public record PartyDashboardDto(
    Guid LedgerId,
    string LedgerName,
    string? PhoneNumber,
    string? Email,
    string? Gstin,
    string? Pan,
    string? Address,
    string? State,
    string? PinCode,
    decimal? CreditLimit,
    int? CreditPeriodDays,
    string? PartyType,

    Guid CompanyId,
    string CompanyName,
    string? CompanyUpiId,
    string? CompanyUpiPayeeName,
    bool PaymentGatewayConfigured,

    decimal CurrentBalance,
    BalanceType BalanceType,

    decimal OverdueAmount,
    decimal DueIn7DaysAmount,
    decimal DueIn30DaysAmount,

    int PendingBillsCount,

    PartyPerformanceDto Performance
);
