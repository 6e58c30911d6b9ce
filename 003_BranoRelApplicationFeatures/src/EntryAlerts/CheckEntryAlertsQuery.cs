using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.EntryAlerts;

/// <summary>
/// Requests the soft cautionary alerts for a voucher draft: possible duplicate
/// supplier bills, double-entered lines, credit-limit and overdue nudges.
/// Advisory only — nothing blocks posting.
/// </summary>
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
