/*
 * Immutable positional records holding party-portal data with no logic or validation: outstanding
 * bills with amounts and overdue state, a password change request, orderable stock items with
 * rates, and order lines.
 */
using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.PartyPortal.Dtos;

public record PartyBillDto(Guid LedgerId, string BillReference, DateOnly? InvoiceDate, DateOnly? DueDate,
    decimal OriginalAmount, decimal PaidAmount, decimal PendingAmount, int DaysOverdue, bool IsOverdue, BalanceType Side);

public record ChangePasswordRequestDto(string CurrentPassword, string NewPassword);

/// <summary>
/// RateSource defaults to "Standard" when omitted, and nothing here keeps it in step with
/// IsPriceListRate.
/// </summary>
public record PartyOrderableItemDto(
    Guid StockItemId, string Name, string UnitSymbol, string? HsnCode,
    decimal? GstRatePercent, decimal Rate, bool IsPriceListRate, bool IsFavorite,
    string RateSource = "Standard");

public record PartyOrderLineDto(Guid StockItemId, string StockItemName, string UnitSymbol, decimal Quantity, decimal Rate, decimal Amount);
