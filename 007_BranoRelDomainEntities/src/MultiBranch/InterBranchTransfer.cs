/*
 * Tracks a stock transfer between two branches of one company through a fixed sequence: Draft,
 * Submitted, Approved, InTransit, Received, Reconciled. Each step method checks for the exact
 * preceding status and throws InvalidOperationException otherwise, so Submit, Approve, Dispatch,
 * Receive and Reconcile must run in that order. Dispatch and Receive record the voucher ID and
 * number at each end along with a UTC time, while the items themselves travel as an opaque JSON
 * string. Cancel is the only exit from the sequence and is refused once the goods have been
 * dispatched.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.MultiBranch;

public class InterBranchTransfer : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public string TransferNumber { get; private set; } = null!;
    public Guid SourceBranchId { get; private set; }
    public Branch? SourceBranch { get; private set; }
    public Guid DestinationBranchId { get; private set; }
    public Branch? DestinationBranch { get; private set; }
    public InterBranchTransferStatus Status { get; private set; }
    public Guid RequestedByUserId { get; private set; }
    public Guid? ApprovedByUserId { get; private set; }
    public DateTimeOffset? ApprovedAtUtc { get; private set; }
    public DateTimeOffset? DispatchedAtUtc { get; private set; }
    public DateTimeOffset? ReceivedAtUtc { get; private set; }
    public DateTimeOffset? ReconciledAtUtc { get; private set; }
    /// <summary>
    /// Items travel as raw JSON; this class only requires the text to be non-blank and never parses
    /// it.
    /// </summary>
    public string ItemsJson { get; private set; } = null!;
    public string? Notes { get; private set; }
    public string? DiscrepancyNotes { get; private set; }
    public Guid? SourceVoucherId { get; private set; }        // voucher at source
    public Guid? DestinationVoucherId { get; private set; }   // voucher at destination
    public string? DispatchVoucherNumber { get; private set; }  // display number of the source voucher
    public string? ReceiptVoucherNumber { get; private set; }   // display number of the destination voucher

    private InterBranchTransfer() { }

    public static InterBranchTransfer Create(
        Guid companyId,
        string transferNumber,
        Guid sourceBranchId,
        Guid destinationBranchId,
        Guid requestedByUserId,
        string itemsJson,
        string? notes = null)
    {
        Guard.AgainstNullOrWhiteSpace(transferNumber, nameof(transferNumber));
        Guard.AgainstNullOrWhiteSpace(itemsJson, nameof(itemsJson));

        // Compares IDs alone: the same branch on both sides throws before any object is created.
        if (sourceBranchId == destinationBranchId)
            throw new InvalidOperationException("Source branch and destination branch cannot be identical.");

        return new InterBranchTransfer
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            TransferNumber = transferNumber.Trim().ToUpperInvariant(),
            SourceBranchId = sourceBranchId,
            DestinationBranchId = destinationBranchId,
            RequestedByUserId = requestedByUserId,
            ItemsJson = itemsJson,
            Notes = notes?.Trim(),
            Status = InterBranchTransferStatus.Draft
        };
    }

    public void Submit()
    {
        if (Status != InterBranchTransferStatus.Draft)
            throw new InvalidOperationException($"Cannot submit transfer in {Status} state.");
        Status = InterBranchTransferStatus.Submitted;
    }

    public void Approve(Guid approvedByUserId)
    {
        if (Status != InterBranchTransferStatus.Submitted)
            throw new InvalidOperationException($"Cannot approve transfer in {Status} state.");
        ApprovedByUserId = approvedByUserId;
        // Approval time is read from the system clock here, not passed in.
        ApprovedAtUtc = DateTimeOffset.UtcNow;
        Status = InterBranchTransferStatus.Approved;
    }

    /// <summary>
    /// Called when the source voucher has been created.
    /// </summary>
    public void Dispatch(Guid? sourceVoucherId, string? dispatchVoucherNumber = null)
    {
        if (Status != InterBranchTransferStatus.Approved)
            throw new InvalidOperationException($"Cannot dispatch transfer in {Status} state.");
        SourceVoucherId = sourceVoucherId;
        // A blank number is stored as null and others are trimmed, so ' SV-12 ' becomes 'SV-12';
        // the voucher ID itself may be null.
        DispatchVoucherNumber = string.IsNullOrWhiteSpace(dispatchVoucherNumber) ? null : dispatchVoucherNumber.Trim();
        DispatchedAtUtc = DateTimeOffset.UtcNow;
        Status = InterBranchTransferStatus.InTransit;
    }

    /// <summary>
    /// Called when the destination voucher has been created.
    /// </summary>
    public void Receive(Guid? destinationVoucherId, string? discrepancyNotes = null, string? receiptVoucherNumber = null)
    {
        if (Status != InterBranchTransferStatus.InTransit)
            throw new InvalidOperationException($"Cannot receive transfer in {Status} state.");
        DestinationVoucherId = destinationVoucherId;
        ReceiptVoucherNumber = string.IsNullOrWhiteSpace(receiptVoucherNumber) ? null : receiptVoucherNumber.Trim();
        ReceivedAtUtc = DateTimeOffset.UtcNow;
        // Stored exactly as given, with no trimming or blank check, unlike the voucher number
        // above.
        DiscrepancyNotes = discrepancyNotes;
        Status = InterBranchTransferStatus.Received;
    }

    public void Reconcile()
    {
        if (Status != InterBranchTransferStatus.Received)
            throw new InvalidOperationException($"Cannot reconcile transfer in {Status} state.");
        ReconciledAtUtc = DateTimeOffset.UtcNow;
        Status = InterBranchTransferStatus.Reconciled;
    }

    public void Cancel(string reason)
    {
        // Draft, Submitted and Approved transfers can be cancelled; Cancelled is not in this list,
        // so a second Cancel succeeds and appends another reason.
        if (Status == InterBranchTransferStatus.InTransit ||
            Status == InterBranchTransferStatus.Received ||
            Status == InterBranchTransferStatus.Reconciled)
            throw new InvalidOperationException("Cannot cancel transfer once dispatched or received.");
        Status = InterBranchTransferStatus.Cancelled;
        // The reason is appended rather than replacing notes: with Notes 'urgent' and reason
        // 'stock short' the result is 'urgent | Cancelled: stock short', and with blank notes it
        // is just 'Cancelled: stock short'.
        Notes = string.IsNullOrWhiteSpace(Notes) ? $"Cancelled: {reason}" : $"{Notes} | Cancelled: {reason}";
    }
}
