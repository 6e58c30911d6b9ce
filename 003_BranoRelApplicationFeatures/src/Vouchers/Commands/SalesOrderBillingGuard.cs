using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>The "bill a Sales Order / Quotation" rule, in one place (FIXPACK_UI_21) —
/// before this, the retail-desk front end could do it only by stuffing the whole order
/// into the invoice's reference number, which is not a link.</summary>
public static class SalesOrderBillingGuard
{
    public static void EnsureBillable(Voucher order, VoucherCategory invoiceCategory)
    {
        // The invoice kind is checked first, so a wrong invoice type is reported even when the
        // order itself would also fail.
        if (invoiceCategory is not (VoucherCategory.Sales or VoucherCategory.PosInvoice))
            throw new ValidationException("A Sales Order can only be billed through a Sales or POS invoice.");
        if (order.VoucherType?.Category != VoucherCategory.SalesOrder)
            throw new ValidationException("Only a Sales Order or Quotation can be billed into an invoice.");
        // A linked invoice id marks the order as billed once; this conflict comes before the
        // status check, so a billed order always gets the "already billed" message.
        if (order.ConvertedToInvoiceVoucherId != null)
            throw new ConflictException($"{order.VoucherNumber} has already been billed - open the invoice made from it instead of billing it again.");
        if (order.Status != VoucherStatus.Posted)
            throw new ValidationException($"{order.VoucherNumber} is {order.Status} - only a confirmed (Posted) Sales Order can be billed.");
    }
}
