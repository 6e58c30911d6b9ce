using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// A sales return against an existing invoice: the lines being returned, how the party is
/// settled, and the idempotency key that lets a retried request find the voucher already made.
/// RefundLedgerId names the cash or bank ledger a Refund is paid from.
/// </summary>
public sealed record CreateSalesReturnFromInvoiceCommand(
    Guid CompanyId,
    Guid InvoiceVoucherId,
    DateOnly VoucherDate,
    IReadOnlyList<SalesReturnLineInput> Lines,
    SalesReturnSettlement Settlement,
    Guid IdempotencyKey,
    Guid? RefundLedgerId = null,
    string? Narration = null,
    Guid? VoucherTypeId = null,
    Guid? CashierShiftId = null,
    string? CashierName = null) : IRequest<SalesReturnResultDto>, ICompanyScopedRequest;
