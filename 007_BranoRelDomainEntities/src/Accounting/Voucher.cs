/*
 * Models an accounting voucher as an aggregate that owns ledger lines (a debit or credit amount
 * per ledger) and stock item lines, plus optional party, dispatch, transport, delivery, e-invoice
 * and cashier details. Status moves from Draft to PendingApproval (when approval is required),
 * then Approved, then Posted, through Post and Approve; Reject and Cancel are side exits. Post
 * totals the ledger lines with GetTotals and applies the category-dependent balance rule before
 * any status change. Most setters refuse once the voucher is Cancelled. Post, Cancel, submission
 * for approval and delivery-status changes queue domain events through AddDomainEvent.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

public class Voucher : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid VoucherTypeId { get; private set; }
    public VoucherType VoucherType { get; private set; } = default!;
    public string VoucherNumber { get; private set; } = default!;
    public DateOnly VoucherDate { get; private set; }
    public string? Narration { get; private set; }
    public string? ReferenceNumber { get; private set; }
    /// <summary>
    /// Every new voucher starts in Draft; only Post, Approve, Reject and Cancel change this value.
    /// </summary>
    public VoucherStatus Status { get; private set; } = VoucherStatus.Draft;
    public Guid IdempotencyKey { get; private set; }

    /// <summary>
    /// Optional branch of this voucher. Not part of the constructor; set via
    /// <see cref="SetBranchId"/>.
    /// </summary>
    public Guid? BranchId { get; private set; }
    /// <summary>
    /// Unlike most setters here, this has no Cancelled check, so the branch can change in any
    /// status.
    /// </summary>
    public void SetBranchId(Guid? branchId) => BranchId = branchId;

    /// <summary>
    /// Sets this voucher's primary key to a recovered id. Only allowed before any
    /// lines or item lines have been added.
    /// </summary>
    public void AssignRecoveredId(Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("A recovered voucher id cannot be empty.", nameof(id));
        // Lines copy the voucher's current Id into their VoucherId when created, so changing Id
        // afterwards would leave them pointing at the old id; the id can only move while both
        // lists are empty.
        if (_lines.Count > 0 || _itemLines.Count > 0)
            throw new InvalidOperationException("The voucher id can only be set before lines are added.");
        Id = id;
    }

    // e-Invoicing (IRP / IRN) details. Set via SetEInvoiceDetails.
    public string? Irn { get; private set; }
    public string? IrnAckNo { get; private set; }
    public DateOnly? IrnAckDate { get; private set; }
    public string? IrnQrCode { get; private set; }

    // Invoice counterparty details
    public string? BuyerName { get; private set; }
    public string? BuyerAddress { get; private set; }
    public string? BuyerState { get; private set; }
    public string? BuyerGstin { get; private set; }
    public string? BuyerPincode { get; private set; }
    public string? BuyerPhoneNumber { get; private set; }
    public bool ShipToSameAsBuyer { get; private set; } = true;
    public string? ConsigneeName { get; private set; }
    public string? ConsigneeAddress { get; private set; }
    public string? ConsigneeState { get; private set; }
    public string? ConsigneeGstin { get; private set; }
    public string? ConsigneePincode { get; private set; }
    public string? ConsigneePhoneNumber { get; private set; }

    // Dispatch From (POS dispatch / delivery point). Edit via SetDispatchAndTransportDetails.
    public string? DispatchFromAddress { get; private set; }
    public string? DispatchFromPincode { get; private set; }
    public string? DispatchFromState { get; private set; }

    // Dispatch & Delivery Tracking. Edit via SetDeliveryDetails.
    public DeliveryStatus? DeliveryStatus { get; private set; }
    public string? TrackingNumber { get; private set; }
    public string? CourierName { get; private set; }
    public DateOnly? ExpectedDeliveryDate { get; private set; }
    public DateOnly? DispatchedDate { get; private set; }
    public DateOnly? DeliveredDate { get; private set; }
    public string? DeliveryNotes { get; private set; }
    public string? DeliveryVehicleNumber { get; private set; }
    public string? DriverName { get; private set; }
    public string? DriverPhoneNumber { get; private set; }
    public string? GpsTrackingId { get; private set; }

    // Transporter / Transport Details (statutory, e-Way Bill relevant). Edit via
    // SetDispatchAndTransportDetails.
    public string? TransportMode { get; private set; }
    public string? VehicleNumber { get; private set; }
    public string? VehicleType { get; private set; }
    public string? TransporterId { get; private set; }
    public string? TransporterName { get; private set; }
    public string? TransportDocNo { get; private set; }
    public DateOnly? TransportDocDate { get; private set; }
    public decimal? DistanceKm { get; private set; }

    /// <summary>Optional 'date applicable' (set via <see cref="SetApplicableDate"/>), stored
    /// exactly as entered, not validated against <see cref="VoucherDate"/>.</summary>
    public DateOnly? ApplicableDate { get; private set; }

    // Memorandum regularization. RegularizedIntoVoucherId → the voucher this Memorandum
    // was regularized into. Set via MarkRegularized.
    public bool IsRegularized { get; private set; }
    public Guid? RegularizedIntoVoucherId { get; private set; }

    // Sales Order → invoice conversion. Null until this Sales Order is processed into an
    // invoice (set via MarkConvertedToInvoice).
    public Guid? ConvertedToInvoiceVoucherId { get; private set; }

    /// <summary>
    /// The party's ledger (customer / vendor debtor/creditor ledger), if any.
    /// </summary>
    public Guid? PartyLedgerId { get; private set; }

    /// <summary>The cashier shift record for this transaction, set together with
    /// <see cref="CashierName"/> via <see cref="SetCashierShift"/>.</summary>
    public Guid? CashierShiftId { get; private set; }
    public string? CashierName { get; private set; }

    /// <summary>
    /// Exposed read-only so every change goes through AddLine, RemoveLine and ClearLines, which all
    /// apply the Cancelled check.
    /// </summary>
    private readonly List<VoucherLine> _lines = [];
    public IReadOnlyCollection<VoucherLine> Lines => _lines.AsReadOnly();

    /// <summary>
    /// Stock lines do not enter GetTotals; they count only toward the non-empty check in the
    /// balance rule.
    /// </summary>
    private readonly List<VoucherItemLine> _itemLines = [];
    public IReadOnlyCollection<VoucherItemLine> ItemLines => _itemLines.AsReadOnly();

    private Voucher() { } // EF Core

    public Voucher(Guid companyId, Guid voucherTypeId, string voucherNumber, DateOnly voucherDate, Guid idempotencyKey, string? narration = null, string? referenceNumber = null)
    {
        // Company, type and number are validated by guards that return the value to store; date,
        // narration and reference are taken as given.
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        VoucherTypeId = Guard.AgainstEmpty(voucherTypeId, nameof(voucherTypeId));
        VoucherNumber = Guard.AgainstNullOrWhiteSpace(voucherNumber, nameof(voucherNumber));
        VoucherDate = voucherDate;
        // The key is never empty after construction: an empty key passed in is replaced with a
        // fresh Guid.
        IdempotencyKey = idempotencyKey == Guid.Empty ? Guid.NewGuid() : idempotencyKey;
        Narration = narration;
        ReferenceNumber = referenceNumber;
    }

    /// <summary>
    /// The new line takes the voucher's current Id, and VoucherLine's constructor rejects amounts
    /// of zero or below, so every stored line is positive and its direction comes only from side.
    /// </summary>
    public VoucherLine AddLine(Guid ledgerId, BalanceType side, decimal amount, string? lineNarration = null, Guid? costCentreId = null)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");

        var line = new VoucherLine(Id, ledgerId, side, amount, lineNarration, costCentreId);
        _lines.Add(line);
        return line;
    }

    public void RemoveLine(Guid lineId)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        // Removes every line with that id; an unknown id changes nothing and does not throw.
        _lines.RemoveAll(l => l.Id == lineId);
    }

    public void ClearLines()
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        _lines.Clear();
    }

    public VoucherItemLine AddItemLine(Guid stockItemId, decimal quantity, decimal rate, decimal amount, string? narration = null, bool isInward = true)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");

        // VoucherItemLine requires quantity above zero and non-negative rate and amount; amount is
        // not recomputed from quantity times rate.
        var line = new VoucherItemLine(Id, stockItemId, quantity, rate, amount, narration, isInward);
        _itemLines.Add(line);
        return line;
    }

    public void ClearItemLines()
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        _itemLines.Clear();
    }

    public void UpdateDetails(DateOnly voucherDate, string? narration, string? referenceNumber)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");

        // All three values are overwritten, so passing a null narration or reference clears the
        // old text rather than keeping it.
        VoucherDate = voucherDate;
        Narration = narration;
        ReferenceNumber = referenceNumber;
    }

    /// <summary>
    /// Switches this voucher's type and number together.
    /// Never changes a voucher number that already has a statutory Irn — re-setting
    /// the same value is a no-op, anything else is rejected.
    /// </summary>
    public void ChangeType(Guid voucherTypeId, string voucherNumber)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        // Both sides are trimmed before comparing. With an IRN present and number "SI026", asking
        // for " SI026 " passes, while "SI027" throws.
        var trimmed = Guard.AgainstNullOrWhiteSpace(voucherNumber, nameof(voucherNumber));
        if (HasStatutoryNumber && !string.Equals(trimmed.Trim(), VoucherNumber?.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException($"Voucher number {VoucherNumber} is on an e-Invoice (IRN) and can never be changed (asked to change it to {trimmed}).");
        // The type id is checked before either field is assigned, so an empty type id leaves both
        // the type and the number unchanged.
        VoucherTypeId = Guard.AgainstEmpty(voucherTypeId, nameof(voucherTypeId));
        VoucherNumber = trimmed;
    }

    /// <summary>
    /// True when this voucher already carries an IRN. See ChangeType.
    /// </summary>
    public bool HasStatutoryNumber => !string.IsNullOrWhiteSpace(Irn);

    /// <summary>
    /// Re-runs the balance rule against the voucher's current lines, item lines and the
    /// given category — the same check Post does (see <see cref="RequireBalancedOrInventoryOnly"/>).
    /// Throws UnbalancedVoucherException on violation.
    /// </summary>
    public void RevalidateBalance(VoucherCategory category)
    {
        // Uses the same totals and rule as Post, but changes no status and raises no event, so it
        // can run on a voucher in any state.
        var (debit, credit) = GetTotals();
        RequireBalancedOrInventoryOnly(debit, credit, category);
    }

    /// <summary>Categories whose ledger lines must exist and balance (debits equal
    /// credits, nonzero) even when the voucher also carries item lines. For any other
    /// category, the ledger balance is checked only when ledger lines are present.</summary>
    private static readonly HashSet<VoucherCategory> LedgerBalancedCategories =
    [
        VoucherCategory.Contra, VoucherCategory.Payment, VoucherCategory.Receipt,
        VoucherCategory.Journal, VoucherCategory.ReversingJournal,
        VoucherCategory.Sales, VoucherCategory.Purchase,
        VoucherCategory.DebitNote, VoucherCategory.CreditNote, VoucherCategory.PosInvoice
    ];

    /// <summary>
    /// Example for Sales, which is in the set: debit 500 and credit 500 passes, while item lines
    /// with no ledger lines throw. For a category outside the set, item lines alone pass, but any
    /// ledger lines present must still balance. Since every line amount is above zero, debit == 0
    /// with lines present happens only when all lines are credits, which already fails debit !=
    /// credit.
    /// </summary>
    private void RequireBalancedOrInventoryOnly(decimal debit, decimal credit, VoucherCategory category)
    {
        // A voucher with no lines of either kind fails for every category, and the exception
        // reports totals of 0 and 0.
        if (_lines.Count == 0 && _itemLines.Count == 0)
            throw new UnbalancedVoucherException(debit, credit);

        if (LedgerBalancedCategories.Contains(category))
        {
            if (_lines.Count == 0 || debit != credit || debit == 0m)
                throw new UnbalancedVoucherException(debit, credit);
        }
        else if (_lines.Count > 0 && (debit != credit || debit == 0m))
        {
            throw new UnbalancedVoucherException(debit, credit);
        }
    }

    public (decimal Debit, decimal Credit) GetTotals()
    {
        // Debits and credits are summed separately over ledger lines only; with no lines, both
        // totals are 0.
        var debit = _lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
        var credit = _lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);

        return (debit, credit);
    }

    public bool IsBalanced()
    {
        var (debit, credit) = GetTotals();
        // Only ledger totals are checked, with no category, so an item-only voucher that Post
        // accepts for a category outside the set still reports false here.
        return debit == credit && debit > 0;
    }

    public void Post(bool requiresApproval, VoucherCategory category)
    {
        // Posting starts only from Draft or Approved; any other status, including Posted, throws,
        // so a voucher cannot be posted twice.
        if (Status != VoucherStatus.Draft && Status != VoucherStatus.Approved)
            throw new InvalidOperationException($"Cannot post a voucher in {Status} status.");

        var (debit, credit) = GetTotals();
        // The balance check runs before any status change, so an unbalanced voucher throws and
        // keeps its current status.
        RequireBalancedOrInventoryOnly(debit, credit, category);

        // Approval is requested only from Draft. An Approved voucher goes straight to Posted even
        // when requiresApproval is true, which is how the Approve-then-Post sequence completes.
        if (requiresApproval && Status == VoucherStatus.Draft)
        {
            Status = VoucherStatus.PendingApproval;
            AddDomainEvent(new Events.VoucherSubmittedForApprovalEvent(Id, CompanyId));
            return;
        }

        Status = VoucherStatus.Posted;
        
        // VoucherPostedEvent is raised only on this path; the approval branch raises the submitted
        // event instead.
        AddDomainEvent(new Events.VoucherPostedEvent(Id, CompanyId, VoucherTypeId, VoucherDate));
    }

    public void Approve()
    {
        if (Status != VoucherStatus.PendingApproval) throw new InvalidOperationException("Only vouchers pending approval can be approved.");
        // Approve does not post; Post must be called again to reach Posted.
        Status = VoucherStatus.Approved;
    }

    public void Reject(string reason)
    {
        if (Status != VoucherStatus.PendingApproval) throw new InvalidOperationException("Only vouchers pending approval can be rejected.");
        // No shown method moves a Rejected voucher forward: Post refuses it, and only Cancel still
        // applies.
        Status = VoucherStatus.Rejected;
        // The reason is appended to existing narration. Narration "Goods return" with reason
        // "wrong rate" becomes "Goods return | Rejected: wrong rate"; a blank narration becomes
        // "Rejected: wrong rate".
        Narration = string.IsNullOrWhiteSpace(Narration) ? "Rejected: " + reason : Narration + " | Rejected: " + reason;
    }

    public void SetEInvoiceDetails(string? irn, string? ackNo, DateOnly? ackDate, string? qrCode)
    {
        // Null arguments keep current values, so fields can be filled one at a time but not
        // cleared. Once Irn is non-blank, HasStatutoryNumber locks the number in ChangeType. This
        // method has no Cancelled check.
        if (irn != null) Irn = irn;
        if (ackNo != null) IrnAckNo = ackNo;
        if (ackDate != null) IrnAckDate = ackDate;
        if (qrCode != null) IrnQrCode = qrCode;
    }

    public void SetPartyDetails(
        string? buyerName, string? buyerAddress, string? buyerState, string? buyerGstin,
        bool shipToSameAsBuyer,
        string? consigneeName, string? consigneeAddress, string? consigneeState, string? consigneeGstin,
        string? buyerPincode = null, string? buyerPhoneNumber = null,
        string? consigneePincode = null, string? consigneePhoneNumber = null)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        // Every field is overwritten, including the optional pincode and phone parameters, so
        // omitting them clears stored values. Consignee fields are stored even when
        // ShipToSameAsBuyer is true.
        BuyerName = buyerName;
        BuyerAddress = buyerAddress;
        BuyerState = buyerState;
        BuyerGstin = buyerGstin;
        BuyerPincode = buyerPincode;
        BuyerPhoneNumber = buyerPhoneNumber;
        ShipToSameAsBuyer = shipToSameAsBuyer;
        ConsigneeName = consigneeName;
        ConsigneeAddress = consigneeAddress;
        ConsigneeState = consigneeState;
        ConsigneeGstin = consigneeGstin;
        ConsigneePincode = consigneePincode;
        ConsigneePhoneNumber = consigneePhoneNumber;
    }

    public void SetDispatchAndTransportDetails(
        string? dispatchFromAddress, string? dispatchFromPincode, string? dispatchFromState,
        string? transportMode, string? vehicleNumber, string? vehicleType,
        string? transporterId, string? transporterName, string? transportDocNo,
        DateOnly? transportDocDate, decimal? distanceKm)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        // All dispatch and transport fields are replaced together; a null argument clears its
        // field.
        DispatchFromAddress = dispatchFromAddress;
        DispatchFromPincode = dispatchFromPincode;
        DispatchFromState = dispatchFromState;
        TransportMode = transportMode;
        VehicleNumber = vehicleNumber;
        VehicleType = vehicleType;
        TransporterId = transporterId;
        TransporterName = transporterName;
        TransportDocNo = transportDocNo;
        TransportDocDate = transportDocDate;
        DistanceKm = distanceKm;
    }

    public void SetDeliveryDetails(
        DeliveryStatus? deliveryStatus, string? trackingNumber, string? courierName,
        DateOnly? expectedDeliveryDate, DateOnly? dispatchedDate, DateOnly? deliveredDate,
        string? deliveryNotes, string? deliveryVehicleNumber = null, string? driverName = null,
        string? driverPhoneNumber = null, string? gpsTrackingId = null)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        // The old status is captured before the overwrite so the event can report the transition
        // it came from.
        var previousStatus = DeliveryStatus;
        // A null status clears the current one and raises no event.
        DeliveryStatus = deliveryStatus;
        TrackingNumber = trackingNumber;
        CourierName = courierName;
        ExpectedDeliveryDate = expectedDeliveryDate;
        DispatchedDate = dispatchedDate;
        DeliveredDate = deliveredDate;
        DeliveryNotes = deliveryNotes;
        DeliveryVehicleNumber = deliveryVehicleNumber;
        DriverName = driverName;
        DriverPhoneNumber = driverPhoneNumber;
        GpsTrackingId = gpsTrackingId;

        // Only raised for a real transition — re-asserting the same status raises nothing.
        if (deliveryStatus.HasValue && deliveryStatus != previousStatus)
            AddDomainEvent(new Events.VoucherDeliveryStatusChangedEvent(Id, CompanyId, previousStatus, deliveryStatus.Value));
    }

    public void SetApplicableDate(DateOnly? applicableDate)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        ApplicableDate = applicableDate;
    }

    public void SetPartyLedger(Guid? partyLedgerId)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        PartyLedgerId = partyLedgerId;
    }

    public void SetCashierShift(Guid? cashierShiftId, string? cashierName)
    {
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot modify a cancelled voucher.");
        CashierShiftId = cashierShiftId;
        // The name is trimmed: null stays null, and a whitespace-only name becomes an empty
        // string.
        CashierName = cashierName?.Trim();
    }

    public void MarkRegularized(Guid regularizedIntoVoucherId)
    {
        // The already-regularized check runs first, so a regularized voucher that was later
        // cancelled reports "already regularized".
        if (IsRegularized) throw new InvalidOperationException("This Memorandum voucher has already been regularized.");
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot regularize a cancelled voucher.");
        IsRegularized = true;
        RegularizedIntoVoucherId = regularizedIntoVoucherId;
    }

    public void MarkConvertedToInvoice(Guid invoiceVoucherId)
    {
        // Conversion is one-time. A stored invoice id, checked before status, blocks any second
        // call.
        if (ConvertedToInvoiceVoucherId.HasValue) throw new InvalidOperationException("This Sales Order has already been processed into an invoice.");
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Cannot process a cancelled Sales Order.");
        ConvertedToInvoiceVoucherId = invoiceVoucherId;
    }

    public void Cancel(string reason)
    {
        // Any status other than Cancelled can be cancelled, including Posted; afterwards most
        // setters throw.
        if (Status == VoucherStatus.Cancelled) throw new InvalidOperationException("Voucher is already cancelled.");

        Status = VoucherStatus.Cancelled;
        // The reason is appended as in Reject, so a rejected-then-cancelled voucher carries both
        // the "Rejected:" and "Cancelled:" suffixes.
        Narration = string.IsNullOrWhiteSpace(Narration) ? "Cancelled: " + reason : Narration + " | Cancelled: " + reason;
        AddDomainEvent(new Events.VoucherCancelledEvent(Id, CompanyId));
    }
}
