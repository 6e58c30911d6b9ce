/*
 * Holds one order raised with a payment gateway for a customer ledger: the amount, the currency,
 * the gateway's order id and an optional bill reference. Status starts at Created. MarkPaid stores
 * the gateway payment id and the receipt voucher, and MarkFailed records a failure. Paid is final,
 * because both methods return early once it is set. A Failed order can still be marked Paid by a
 * later call.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

public class PaymentGatewayOrder : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    public Guid LedgerId { get; private set; }

    public decimal Amount { get; private set; }

    public string Currency { get; private set; } = "INR";

    public string GatewayOrderId { get; private set; } = null!;

    public string? GatewayPaymentId { get; private set; }

    public string? BillReference { get; private set; }

    public Guid? ReceiptVoucherId { get; private set; }

    public PaymentGatewayOrderStatus Status { get; private set; } = PaymentGatewayOrderStatus.Created;

    private PaymentGatewayOrder() { }

    public PaymentGatewayOrder(Guid companyId, Guid ledgerId, decimal amount, string currency,
        string gatewayOrderId, string? billReference)
    {
        CompanyId = BranoRel.Shared.Guards.Guard.AgainstEmpty(companyId, nameof(companyId));
        LedgerId = BranoRel.Shared.Guards.Guard.AgainstEmpty(ledgerId, nameof(ledgerId));
        Amount = amount;
        // A blank currency falls back to "INR". Any other value is stored exactly as given,
        // without trimming or changing its case.
        Currency = string.IsNullOrWhiteSpace(currency) ? "INR" : currency;
        GatewayOrderId = BranoRel.Shared.Guards.Guard.AgainstNullOrWhiteSpace(gatewayOrderId, nameof(gatewayOrderId));
        BillReference = billReference;
    }

    public void MarkPaid(string gatewayPaymentId, Guid? receiptVoucherId)
    {
        // A repeated paid notification keeps the first gateway payment id and receipt voucher.
        if (Status == PaymentGatewayOrderStatus.Paid)
            return;

        Status = PaymentGatewayOrderStatus.Paid;
        GatewayPaymentId = gatewayPaymentId;
        ReceiptVoucherId = receiptVoucherId;
    }

    /// <summary>
    /// A Paid order is left as Paid.
    /// </summary>
    public void MarkFailed()
    {
        if (Status == PaymentGatewayOrderStatus.Paid)
            return;

        Status = PaymentGatewayOrderStatus.Failed;
    }
}
