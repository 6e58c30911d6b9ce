/*
 * Immutable record carrying one order voucher with its lines, offer and points discounts, net
 * payable, balance and an optional credit-limit warning.
 */
namespace BranoRel.Application.Features.PartyPortal.Dtos;

/// <summary>
/// GstAmount and OrderValue default to zero, so callers may omit them.
/// </summary>
public record PartyOrderDto(
	Guid VoucherId,
	string VoucherNumber,
	DateOnly VoucherDate,
	string Status,
	decimal TotalAmount,
	IReadOnlyList<PartyOrderLineDto> Lines,
	decimal Subtotal,
	string? AppliedOfferTitle,
	decimal OfferDiscount,
	int PointsRedeemed,
	decimal PointsDiscount,
	decimal NetPayable,
	decimal OutstandingBalance,
	decimal? CreditLimit,
	string? CreditLimitWarning,
	decimal GstAmount = 0,
	decimal OrderValue = 0
);
