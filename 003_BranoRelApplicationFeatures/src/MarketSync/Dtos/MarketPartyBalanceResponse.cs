/*
 * Positional records that carry one customer ledger's balance snapshot, with nested records for
 * its last invoice and receipt and for each pending bill.
 */
namespace BranoRel.Application.Features.MarketSync.Dtos;

/// <summary>
/// Customer master snapshot with balance, credit position, last documents
/// and pending bills.
/// </summary>
public record MarketPartyBalanceDto(
    Guid CustomerLedgerId,
    string Name,
    string? Phone,
    string? Gstin,
    Guid? RouteId,
    string? RouteName,
    decimal CreditLimit,
    int CreditPeriodDays,
    decimal OpeningBalance,
    string? OpeningBalanceType,
    decimal Balance,
    string? BalanceType,
    decimal? AvailableCredit,
    decimal OverdueAmount,
    int PendingOrders,
    decimal PendingOrderValue,
    MarketPartyDocumentDto? LastInvoice,
    MarketPartyDocumentDto? LastReceipt,
    List<MarketPartyBillDto> PendingBills,
    DateTime AsOfUtc);

/// <summary>
/// A single document summary, used for both the last invoice and the last receipt; Date holds no
/// time part.
/// </summary>
public record MarketPartyDocumentDto(
    Guid Id,
    string Number,
    DateOnly Date,
    decimal Amount);

/// <summary>
/// One pending bill entry: BillDate and DueDate may be null, but the amounts and OverdueDays must
/// always be given.
/// </summary>
public record MarketPartyBillDto(
    string BillReference,
    DateOnly? BillDate,
    DateOnly? DueDate,
    decimal BillAmount,
    decimal PendingAmount,
    string BalanceType,
    int OverdueDays);
