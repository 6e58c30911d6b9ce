using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.EntryAlerts;

/// <summary>
/// Requests the soft cautionary alerts for a voucher draft: possible duplicate
/// supplier bills, double-entered lines, credit-limit and overdue nudges.
/// Advisory only — nothing blocks posting.
/// </summary>
/// <param name="CompanyId">The company the entry belongs to.</param>
/// <param name="Side">"Purchase" runs the purchase checks (the party is the supplier); anything else runs the sale checks (the party is the buyer).</param>
/// <param name="VoucherDate">The entry date; null means "as of today" (BusinessClock.Today). Rate alerts use vouchers on or before this date so editing an old voucher judges it as of then.</param>
/// <param name="PartyLedgerId">The entry screen's party ledger id. Null = e.g. a cash sale/purchase; the supplier/party-scoped checks are skipped.</param>
/// <param name="SupplierBillNumber">Purchase only: the entered supplier bill number, for the duplicate-bill check. Ignored on the sale side.</param>
/// <param name="BillAmount">Sale only: the bill total being entered, for the credit-limit check.</param>
/// <param name="Lines">The entry's item lines as being typed: item, quantity, rate, discount. An alert points at its line by index.</param>
/// <param name="EditingVoucherId">When editing, that voucher's id - it never counts against itself.</param>
public sealed record CheckEntryAlertsQuery(
    Guid CompanyId,
    string Side,
    Guid? PartyLedgerId,
    DateOnly? VoucherDate,
    string? SupplierBillNumber,
    decimal BillAmount,
    IReadOnlyList<EntryAlertLine> Lines,
    Guid? EditingVoucherId = null) : IRequest<EntryAlertsResult>, ICompanyScopedRequest;

/// <summary>
/// One advisory message; LineIndex is null when the alert concerns the whole voucher rather than a
/// single line of the draft.
/// </summary>
public sealed record EntryAlert(string Code, string Message, int? LineIndex = null);

/// <summary>
/// Holds every alert raised for the draft; an empty list means no warnings.
/// </summary>
public sealed record EntryAlertsResult(IReadOnlyList<EntryAlert> Alerts);
