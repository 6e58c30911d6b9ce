/*
 * Tracks one payment against a sales order through two separate state fields. Status moves from
 * Initiated to Received or Failed. ReconStatus records whether a received payment was later seen
 * in the bank. MarkReceived sets ReconStatus to Awaiting, and that is the only state MarkCredited
 * and MarkNotCredited accept, so a reconciliation decision follows receipt. CountsAsPaid and
 * IsAwaitingBank are worked out from both fields together.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

public class OrderPayment : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    public Guid SalesOrderVoucherId { get; private set; }

    public Guid LedgerId { get; private set; }

    public decimal Amount { get; private set; }

    public OrderPaymentMethod Method { get; private set; }

    public OrderPaymentStatus Status { get; private set; } = OrderPaymentStatus.Initiated;

    public string RecordedBy { get; private set; } = "Dealer";

    public string? Reference { get; private set; }

    public string? GatewayOrderId { get; private set; }

    public Guid? ReceiptVoucherId { get; private set; }

    public Guid? ClearingLedgerId { get; private set; }

    public DateTimeOffset? ReceivedAtUtc { get; private set; }

    public PaymentReconStatus ReconStatus { get; private set; }

    public Guid? ContraVoucherId { get; private set; }

    public DateTimeOffset? ReconciledAtUtc { get; private set; }

    public Guid? ReconciledByUserId { get; private set; }

    public Guid? BankStatementLineId { get; private set; }

    public string? ReconNote { get; private set; }

    private OrderPayment()
    {
    }

    public OrderPayment(Guid companyId, Guid salesOrderVoucherId, Guid ledgerId, decimal amount,
        OrderPaymentMethod method, string recordedBy, string? gatewayOrderId = null)
    {
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));
        if (salesOrderVoucherId == Guid.Empty)
            throw new ArgumentException("Order is required.", nameof(salesOrderVoucherId));
        if (ledgerId == Guid.Empty)
            throw new ArgumentException("Customer is required.", nameof(ledgerId));
        // The check runs on the amount before rounding: 10.005 passes and is stored as 10.01.
        if (amount <= 0)
            throw new ArgumentException("Payment amount must be greater than zero.", nameof(amount));

        CompanyId = companyId;
        SalesOrderVoucherId = salesOrderVoucherId;
        LedgerId = ledgerId;
        Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        Method = method;
        // Any value other than "Staff", in any letter case and including null, is stored as
        // "Dealer".
        RecordedBy = string.Equals(recordedBy, "Staff", StringComparison.OrdinalIgnoreCase) ? "Staff" : "Dealer";
        GatewayOrderId = string.IsNullOrWhiteSpace(gatewayOrderId) ? null : gatewayOrderId.Trim();
    }

    /// <summary>
    /// A received payment counts as paid while it waits for the bank and after it is credited. It
    /// stops counting only when reconciliation marks it NotCredited, even though Status stays
    /// Received.
    /// </summary>
    public bool CountsAsPaid => Status == OrderPaymentStatus.Received && ReconStatus != PaymentReconStatus.NotCredited;

    public bool IsAwaitingBank => Status == OrderPaymentStatus.Received && ReconStatus == PaymentReconStatus.Awaiting;

    public void MarkReceived(string? reference, Guid? receiptVoucherId, Guid? clearingLedgerId, DateTimeOffset now)
    {
        // A repeat call on a received payment returns early. The first reference, voucher ids and
        // receipt time are kept, and a later credit decision is never reset back to Awaiting.
        if (Status == OrderPaymentStatus.Received)
            return;

        Status = OrderPaymentStatus.Received;
        ReconStatus = PaymentReconStatus.Awaiting;
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        ReceiptVoucherId = receiptVoucherId;
        ClearingLedgerId = clearingLedgerId;
        ReceivedAtUtc = now;
    }

    public void MarkFailed()
    {
        // Only an initiated payment can fail. A received payment stays received, and failing a
        // payment twice changes nothing.
        if (Status != OrderPaymentStatus.Initiated)
            return;

        Status = OrderPaymentStatus.Failed;
    }

    public void MarkCredited(Guid? bankStatementLineId, Guid? userId, string? note, Guid? contraVoucherId, DateTimeOffset now)
    {
        // A decision is made once. After MarkCredited or MarkNotCredited, ReconStatus is no longer
        // Awaiting, and further calls to either method throw.
        if (ReconStatus != PaymentReconStatus.Awaiting)
            throw new InvalidOperationException("Only a payment that is awaiting bank credit can be marked as credited.");

        ReconStatus = PaymentReconStatus.Credited;
        BankStatementLineId = bankStatementLineId;
        ReconciledByUserId = userId;
        ReconciledAtUtc = now;
        ContraVoucherId = contraVoucherId;
        ReconNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
    }

    public void MarkNotCredited(string? note, Guid? userId, DateTimeOffset now)
    {
        if (ReconStatus != PaymentReconStatus.Awaiting)
            throw new InvalidOperationException("Only a payment that is awaiting bank credit can be marked as not credited.");

        // Unlike MarkCredited, this records no bank statement line or contra voucher. Only the
        // reviewer, the time and the note are stored.
        ReconStatus = PaymentReconStatus.NotCredited;
        ReconciledByUserId = userId;
        ReconciledAtUtc = now;
        ReconNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
    }
}
