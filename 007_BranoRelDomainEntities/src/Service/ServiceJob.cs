using System.Text.Json;
using System.Text.Json.Serialization;
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Service;

/// <summary>
/// A job card for something brought in for repair or under warranty.
///
/// The work may be done outside: the brand's service centre (or another workshop) does it,
/// the shop only owns the job. So "pending with the company" is decided by whether the job
/// has left the counter:
///   <para>Received / In repair / Waiting for parts / Ready to collect</para>  → pending with us
///   <para>Sent out</para>                                                      → pending outside
///   <para>Delivered / Cancelled</para>                                         → closed
/// A warranty job against a bought item carries the bill and serial, so the shop can check the
/// cover itself; the number can also be left blank for a sale that never went through this app.
/// </summary>
public class ServiceJob : BaseAuditableEntity, ICompanyScoped
{
    public Guid    CompanyId         { get; private set; }
    public string  Number            { get; private set; } = string.Empty;
    public DateOnly JobDate          { get; private set; }
    public ServiceJobKind   Kind     { get; private set; } = ServiceJobKind.Repair;
    public ServiceJobStatus Status   { get; private set; } = ServiceJobStatus.Received;
    public bool    IsUrgent          { get; private set; }

    // Customer
    public Guid?   CustomerLedgerId  { get; private set; }
    public string  CustomerName      { get; private set; } = string.Empty;
    public string  CustomerPhone     { get; private set; } = string.Empty;
    public string? CustomerAddress   { get; private set; }

    // The item - either picked from stock (Serial) or typed in for something not catalogued.
    public Guid?   StockItemId       { get; private set; }
    public string  ItemName          { get; private set; } = string.Empty;
    public string? Brand             { get; private set; }
    public string? Model             { get; private set; }
    /// <summary>An IMEI or machine number.</summary>
    public string? SerialNumber      { get; private set; }
    public string? Accessories       { get; private set; }            // the charger / case the customer left with it
    /// <summary>Marks and damage present when it came in - kept so "this came in like that"
    /// is answerable, and so a warranty claim can't be over scratches that were already there.</summary>
    public string? ConditionAtIntake { get; private set; }

    // The bill the item was bought on, when there is one.
    public Guid?     SalesVoucherId    { get; private set; }
    public string?   BillNumber        { get; private set; }
    public DateOnly? PurchaseDate      { get; private set; }
    public int       WarrantyMonths    { get; private set; }

    // The repair
    public string  Problem           { get; private set; } = string.Empty;  // what the customer says
    public string? Diagnosis         { get; private set; }          // what the technician found
    public string? AssignedTo        { get; private set; }          // the technician, in-house
    public DateOnly? PromisedDate    { get; private set; }
    public ServiceRepairBy RepairBy  { get; private set; } = ServiceRepairBy.InHouse;
    public string? SentTo            { get; private set; }          // the centre/workshop it went to
    public Guid?   SentToLedgerId    { get; private set; }          // the same party as an account, so paying it is a voucher
    public string? ExternalReference { get; private set; }          // the service centre's own job no.
    public DateOnly? SentOnDate      { get; private set; }

    // Money
    public decimal EstimateAmount    { get; private set; }
    public decimal AdvanceAmount     { get; private set; }
    public decimal FinalCharges      { get; private set; }           // 0 until the job is priced

    // What came of it - set when the job is delivered back, so "repaired under cover" and
    // "it came back unrepaired" are different closings, not the same "Delivered".
    public ServiceResolution Resolution { get; private set; }
    public DateOnly? DeliveredOnDate    { get; private set; }
    public decimal   PaidOnDelivery     { get; private set; }
    public string?   BillReference      { get; private set; }
    public string?   DeliveryNote       { get; private set; }

    // The money side - one receipt when the advance is taken, one sales bill + one refund
    // payment when the job is charged. Null until posted.
    public Guid?   AdvanceVoucherId   { get; private set; }
    public string? AdvanceVoucherNumber { get; private set; }
    public Guid?   BillVoucherId      { get; private set; }
    public string? BillVoucherNumber  { get; private set; }
    public decimal ChargesGstPercent  { get; private set; }
    public Guid?   RefundVoucherId    { get; private set; }
    public string? RefundVoucherNumber { get; private set; }
    public decimal RefundAmount       { get; private set; }

    /// <summary>JSON array of <see cref="ServiceJobEvent"/> - append-only trail.</summary>
    public string HistoryJson { get; private set; } = "[]";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public const int NumberMax = 20;
    public const int NameMax   = 120;
    public const int PhoneMax  = 20;
    public const int TextMax   = 120;
    public const int LongTextMax = 1000;
    public const int HistoryMax  = 200;

    private ServiceJob() { }

    public ServiceJob(Guid companyId, string number, DateOnly jobDate, ServiceJobKind kind,
        string customerName, string customerPhone, string itemName, string problem, string by)
    {
        CompanyId     = Guard.AgainstEmpty(companyId, nameof(companyId));
        Number        = Clip(Guard.AgainstNullOrWhiteSpace(number, nameof(number)), NumberMax)!;
        JobDate       = jobDate;
        Kind          = Enum.IsDefined(kind) ? kind : ServiceJobKind.Repair;
        CustomerName  = Required(customerName, "Enter the customer's name.", NameMax);
        CustomerPhone = Phone(customerPhone);
        ItemName      = Required(itemName, "Enter the item.", NameMax);
        Problem       = Required(problem, "Describe the problem.", LongTextMax);
        AddEvent(DateTimeOffset.UtcNow, by, ServiceJobStatus.Received,
            "Received " + (Kind == ServiceJobKind.Warranty ? "for a warranty claim" : "for repair"));
    }

    /// <summary>
    /// Carry this job, open at the turn of the year, into the new year's database.
    /// The customer, item and sent-to links are re-pointed at the new year's records; the
    /// sales voucher and the advance receipt's id are left unset. Books in the old year are untouched.
    /// </summary>
    public ServiceJob CarryForwardTo(Guid companyId, Guid? customerLedgerId, Guid? stockItemId,
        Guid? sentToLedgerId, string by)
    {
        // Only open jobs are carried forward; a delivered or cancelled job stays in the year it
        // closed in.
        if (IsClosed)
            throw new InvalidOperationException("Only open jobs are carried into the new year.");
        var job = new ServiceJob
        {
            CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId)),
            Number = Number, JobDate = JobDate, Kind = Kind, Status = Status, IsUrgent = IsUrgent,
            CustomerLedgerId = NullIfEmpty(customerLedgerId), CustomerName = CustomerName,
            CustomerPhone = CustomerPhone, CustomerAddress = CustomerAddress,
            StockItemId = NullIfEmpty(stockItemId), ItemName = ItemName, Brand = Brand, Model = Model,
            SerialNumber = SerialNumber, Accessories = Accessories, ConditionAtIntake = ConditionAtIntake,
            SalesVoucherId = null, BillNumber = BillNumber, PurchaseDate = PurchaseDate,
            WarrantyMonths = WarrantyMonths, Problem = Problem, Diagnosis = Diagnosis,
            AssignedTo = AssignedTo, PromisedDate = PromisedDate, RepairBy = RepairBy,
            SentTo = SentTo, SentToLedgerId = NullIfEmpty(sentToLedgerId),
            ExternalReference = ExternalReference, SentOnDate = SentOnDate,
            EstimateAmount = EstimateAmount, AdvanceAmount = AdvanceAmount,
            FinalCharges = FinalCharges, PaidOnDelivery = PaidOnDelivery,
            BillReference = BillReference, Resolution = Resolution,
            DeliveredOnDate = DeliveredOnDate, DeliveryNote = DeliveryNote,
            HistoryJson = HistoryJson,
            AdvanceVoucherId = null, AdvanceVoucherNumber = AdvanceVoucherNumber,
        };
        // The copy keeps the old trail, so this event is appended after the old entries and the
        // status does not change.
        job.AddEvent(DateTimeOffset.UtcNow, by, Status, "Carried into the new financial year");
        return job;
    }

    public bool IsClosed => Status is ServiceJobStatus.Delivered or ServiceJobStatus.Cancelled;

    // -------------------------------------------------------------
    // The money side
    // -------------------------------------------------------------

    /// <summary>The advance was received and is in the books (one receipt, not re-postable).</summary>
    public bool AdvanceInBooks => AdvanceVoucherNumber is not null;

    /// <summary>The advance is in the books but nothing has billed or refunded it yet.</summary>
    public bool AdvanceOpenInBooks => AdvanceInBooks && BillVoucherNumber is null
                                                     && RefundVoucherNumber is null;

    /// <summary>Put the advance on the books as a receipt.</summary>
    public void RecordAdvancePosted(Guid? voucherId, string voucherNumber, string by,
        DateTimeOffset? atUtc = null)
    {
        // A zero advance has nothing to post, and a receipt is never raised for a nil amount.
        if (AdvanceAmount <= 0) throw new InvalidOperationException("There is no advance to post.");
        // One receipt per job: the check on the number makes a second post fail rather than book
        // the advance twice.
        if (AdvanceInBooks)
            throw new InvalidOperationException(
                $"The advance is already in the books (receipt {AdvanceVoucherNumber}).");
        AdvanceVoucherId     = NullIfEmpty(voucherId);
        // The number is what marks the advance as posted (AdvanceInBooks), so it is required; the
        // id may be empty and is then stored as null.
        AdvanceVoucherNumber = Required(voucherNumber, "The receipt number is missing.", 40);
        AddEvent(atUtc ?? DateTimeOffset.UtcNow, by, Status,
            $"Advance {AdvanceAmount:0.00} received - receipt {AdvanceVoucherNumber}");
    }

    /// <summary>What was charged and what was refunded, on the books.</summary>
    public void RecordBooks(Guid? billVoucherId, string? billVoucherNumber, decimal gstPercent,
        Guid? refundVoucherId, string? refundVoucherNumber, decimal refundAmount,
        string by, DateTimeOffset? atUtc = null)
    {
        // Billing and refund are recorded together once; after either number is set, a second call
        // is refused even if the first set only one of them.
        if (BillVoucherNumber is not null || RefundVoucherNumber is not null)
            throw new InvalidOperationException($"Job {Number} is already billed.");
        if (gstPercent < 0 || gstPercent > 100 || refundAmount < 0)
            throw new ArgumentException("Invalid GST % or refund.", nameof(gstPercent));

        var notes = new List<string>();
        // A blank bill number leaves the bill side untouched, so a refund-only closing is
        // possible.
        if (!string.IsNullOrWhiteSpace(billVoucherNumber))
        {
            BillVoucherId        = NullIfEmpty(billVoucherId);
            BillVoucherNumber    = Clip(billVoucherNumber, 40);
            ChargesGstPercent    = Math.Round(gstPercent, 2, MidpointRounding.AwayFromZero);
            // The bill number also becomes the delivery bill reference, overwriting any typed-in
            // one.
            BillReference        = BillVoucherNumber;
            notes.Add("Billed on " + BillVoucherNumber);
        }
        // A refund needs both a payment number and a positive amount; a number with 0 is ignored
        // without error.
        if (!string.IsNullOrWhiteSpace(refundVoucherNumber) && refundAmount > 0)
        {
            RefundVoucherId     = NullIfEmpty(refundVoucherId);
            RefundVoucherNumber = Clip(refundVoucherNumber, 40);
            RefundAmount        = Math.Round(refundAmount, 2, MidpointRounding.AwayFromZero);
            notes.Add($"Advance {RefundAmount:0.00} refunded - payment {RefundVoucherNumber}");
        }
        // When neither side was given, nothing changes and no history entry is added.
        if (notes.Count > 0)
            AddEvent(atUtc ?? DateTimeOffset.UtcNow, by, Status, string.Join("; ", notes));
    }

    /// <summary>Covered up to this date, when the purchase date is known.</summary>
    public DateOnly? WarrantyUntil => PurchaseDate is { } d && WarrantyMonths > 0
        ? d.AddMonths(WarrantyMonths).AddDays(-1) : null;

    /// <summary>True / false when the warranty can be checked, null when it can't
    /// (no bill, or no warranty period). Never a guess.</summary>
    public bool? UnderWarranty => WarrantyUntil is { } until ? JobDate <= until : null;

    /// <summary>What the customer still owes - not what the estimate was.</summary>
    public decimal BalanceDue => Status == ServiceJobStatus.Cancelled ? 0
        : Math.Max(0, (FinalCharges > 0 || Status == ServiceJobStatus.Delivered
            ? FinalCharges : EstimateAmount) - AdvanceAmount - PaidOnDelivery);

    /// <summary>Promised date has passed and the job is still with us - the daily review's list.</summary>
    public bool IsOverdue(DateOnly today) => PromisedDate is { } p && p < today && Status is
        not (ServiceJobStatus.Delivered or ServiceJobStatus.Cancelled
            or ServiceJobStatus.SentOut);

    /// <summary>
    /// The moves the workshop may make from each status.
    /// </summary>
    public static IReadOnlyList<ServiceJobStatus> NextStatuses(ServiceJobStatus from) => from switch
    {
        ServiceJobStatus.Received         => [ServiceJobStatus.InRepair, ServiceJobStatus.SentOut,
                                              ServiceJobStatus.WaitingForParts, ServiceJobStatus.Ready,
                                              ServiceJobStatus.Cancelled],
        ServiceJobStatus.InRepair         => [ServiceJobStatus.WaitingForParts, ServiceJobStatus.SentOut,
                                              ServiceJobStatus.Ready, ServiceJobStatus.Cancelled],
        ServiceJobStatus.WaitingForParts  => [ServiceJobStatus.InRepair, ServiceJobStatus.SentOut,
                                              ServiceJobStatus.Ready, ServiceJobStatus.Cancelled],
        ServiceJobStatus.SentOut          => [ServiceJobStatus.InRepair, ServiceJobStatus.WaitingForParts,
                                              ServiceJobStatus.Ready, ServiceJobStatus.Cancelled],
        ServiceJobStatus.Ready            => [ServiceJobStatus.Delivered, ServiceJobStatus.InRepair],
        _ => [],
    };

    /// <summary>
    /// Read fresh from the JSON on every access; unreadable JSON yields an empty list rather than
    /// an error, so one bad row does not break a screen.
    /// </summary>
    public IReadOnlyList<ServiceJobEvent> History
    {
        get
        {
            try { return JsonSerializer.Deserialize<List<ServiceJobEvent>>(HistoryJson, Json) ?? []; }
            catch (JsonException) { return []; }
        }
    }

    // -------------------------------------------------------------
    // Mutations
    // -------------------------------------------------------------

    /// <summary>Edit the details - not the status, the history, or the number.</summary>
    public void UpdateDetails(ServiceJobKind kind, bool isUrgent,
        Guid? customerLedgerId, string customerName, string customerPhone, string? customerAddress,
        Guid? stockItemId, string itemName, string? brand, string? model, string? serialNumber,
        string? accessories, string? conditionAtIntake,
        Guid? salesVoucherId, string? billNumber, DateOnly? purchaseDate, int warrantyMonths,
        string problem, string? diagnosis, string? assignedTo, DateOnly? promisedDate,
        decimal estimateAmount, decimal advanceAmount)
    {
        // Closed jobs are frozen; only the trail could still grow, and that through AddNote.
        if (IsClosed)
            throw new InvalidOperationException($"Job {Number} is {Label(Status).ToLowerInvariant()} - it can no longer be changed.");
        if (purchaseDate is { } pd && pd > JobDate)
            throw new ArgumentException("The purchase date is after the job date.", nameof(purchaseDate));
        if (warrantyMonths is < 0 or > 240)
            throw new ArgumentException("Warranty must be 0 to 240 months.", nameof(warrantyMonths));
        if (estimateAmount < 0 || advanceAmount < 0)
            throw new ArgumentException("Amounts cannot be negative.", nameof(estimateAmount));
        // Once the receipt is posted the advance is fixed; sending back the same value (after
        // rounding to 2 places) is allowed so the whole form can be resubmitted.
        if (AdvanceInBooks && Math.Round(advanceAmount, 2, MidpointRounding.AwayFromZero)
                != AdvanceAmount)
            throw new ArgumentException(
                $"The advance of {AdvanceAmount:0.00} is already in the books (receipt {AdvanceVoucherNumber}) and cannot be changed - " +
                "what is still due is collected, or the extra refunded, when the job is delivered.",
                nameof(advanceAmount));
        if (promisedDate is { } p && p < JobDate)
            throw new ArgumentException("The promised date is before the job date.", nameof(promisedDate));

        // An unknown kind falls back to Repair instead of failing.
        Kind           = Enum.IsDefined(kind) ? kind : ServiceJobKind.Repair;
        IsUrgent       = isUrgent;
        // Guid.Empty from a form counts as "no link".
        CustomerLedgerId = NullIfEmpty(customerLedgerId);
        CustomerName   = Required(customerName, "Enter the customer's name.", NameMax);
        CustomerPhone  = Phone(customerPhone);
        CustomerAddress = Clip(customerAddress, LongTextMax);
        StockItemId    = NullIfEmpty(stockItemId);
        ItemName       = Required(itemName, "Enter the item.", NameMax);
        Brand          = Clip(brand, TextMax);
        Model          = Clip(model, TextMax);
        SerialNumber   = Clip(serialNumber, TextMax);
        Accessories    = Clip(accessories, LongTextMax);
        ConditionAtIntake = Clip(conditionAtIntake, LongTextMax);
        SalesVoucherId = NullIfEmpty(salesVoucherId);
        BillNumber     = Clip(billNumber, TextMax);
        PurchaseDate   = purchaseDate;
        WarrantyMonths = warrantyMonths;
        Problem        = Required(problem, "Describe the problem.", LongTextMax);
        Diagnosis      = Clip(diagnosis, LongTextMax);
        AssignedTo     = Clip(assignedTo, TextMax);
        PromisedDate   = promisedDate;
        EstimateAmount = Math.Round(estimateAmount, 2, MidpointRounding.AwayFromZero);
        AdvanceAmount  = Math.Round(advanceAmount,  2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Move to the next status. Handing it to a service centre (SentOut) needs somewhere to
    /// send it; delivering it back needs the charges.
    ///
    /// <paramref name="resolution"/> is how the job ended. It is required when the job is
    /// delivered; for any other move it is recorded when one is given.
    /// </summary>
    public void ChangeStatus(ServiceJobStatus to, DateOnly onDate, string by, string? note,
        ServiceRepairBy? repairBy = null, string? sentTo = null, Guid? sentToLedgerId = null,
        string? externalReference = null,
        ServiceResolution? resolution = null, decimal? finalCharges = null,
        decimal? paidOnDelivery = null, string? billReference = null,
        DateTimeOffset? atUtc = null)
    {
        // Re-saving the same status is refused so the trail never gets a duplicate move.
        if (to == Status)
            throw new InvalidOperationException($"Job {Number} is already {Label(Status).ToLowerInvariant()}.");
        // Every move must be in NextStatuses; delivered and cancelled have no moves out.
        if (!NextStatuses(Status).Contains(to))
            throw new InvalidOperationException(
                $"Job {Number} cannot go from {Label(Status).ToLowerInvariant()} to {Label(to).ToLowerInvariant()}.");
        // Only the job date bounds the move date; it is not checked against earlier moves.
        if (onDate < JobDate)
            throw new ArgumentException("The date is before the job date.", nameof(onDate));
        if (finalCharges < 0 || paidOnDelivery < 0)
            throw new ArgumentException("Amounts cannot be negative.", nameof(finalCharges));

        if (to == ServiceJobStatus.SentOut)
        {
            // Sending out with no choice given defaults to the brand's centre when the job was
            // in-house, or keeps the earlier outside choice; in-house itself is refused.
            var by1 = repairBy ?? (RepairBy == ServiceRepairBy.InHouse ? ServiceRepairBy.BrandServiceCentre : RepairBy);
            if (by1 == ServiceRepairBy.InHouse)
                throw new ArgumentException("Choose the brand's service centre or the supplier it is sent to.", nameof(repairBy));
            // On a second send-out the earlier centre, ledger link and reference are kept unless
            // new ones are given.
            var party = Clip(sentTo, TextMax) ?? SentTo;            // a name the shop may already know
            if (string.IsNullOrWhiteSpace(party))
                throw new ArgumentException("Enter the service centre / supplier it is sent to.", nameof(sentTo));
            RepairBy          = by1;
            SentTo            = party;
            var link = NullIfEmpty(sentToLedgerId);
            SentToLedgerId    = link ?? SentToLedgerId;
            ExternalReference = Clip(externalReference, TextMax) ?? ExternalReference;
            SentOnDate        = onDate;
        }
        else if (repairBy is { } keep && Enum.IsDefined(keep))
        {
            RepairBy = keep;
        }

        // A reference can arrive later, e.g. on the way back from the centre; a blank one does not
        // wipe the stored value.
        if (externalReference is not null && to != ServiceJobStatus.SentOut)
            ExternalReference = Clip(externalReference, TextMax) ?? ExternalReference;
        // Charges may be set on any move, not only on delivery; once above 0 they replace the
        // estimate in BalanceDue.
        if (finalCharges is { } fc)   FinalCharges   = Math.Round(fc, 2, MidpointRounding.AwayFromZero);

        if (to == ServiceJobStatus.Delivered)
        {
            // A resolution given on an earlier move counts, so delivery needs one only if none was
            // recorded yet.
            var how = resolution ?? Resolution;
            if (how == ServiceResolution.None || !Enum.IsDefined(how))
                throw new ArgumentException(
                    "Choose how the job ended - repaired, replaced, returned unrepaired, refunded or rejected by the brand.",
                    nameof(resolution));
            Resolution = how;
            // Without a new amount the earlier payment is kept, not reset to 0.
            PaidOnDelivery  = Math.Round(paidOnDelivery ?? PaidOnDelivery, 2, MidpointRounding.AwayFromZero);
            BillReference   = Clip(billReference, TextMax) ?? BillReference;
            DeliveredOnDate = onDate;
            DeliveryNote    = Clip(note, LongTextMax);
        }
        else
        {
            // None or an undefined value is ignored here, so an earlier resolution is never
            // cleared.
            if (resolution is { } lr && lr != ServiceResolution.None && Enum.IsDefined(lr))
                Resolution = lr;
            if (billReference is not null) BillReference = Clip(billReference, TextMax) ?? BillReference;
        }
        // Status changes only after all checks above, so a rejected move leaves the job as it was.
        Status = to;

        AddEvent(atUtc ?? DateTimeOffset.UtcNow, by, to,
            string.IsNullOrWhiteSpace(note) ? DefaultNote(to) : note!.Trim());
    }

    /// <summary>A plain note on the trail - the customer was called, a part was ordered.</summary>
    public void AddNote(string by, string note, DateTimeOffset? atUtc = null)
    {
        if (string.IsNullOrWhiteSpace(note)) throw new ArgumentException("Write the note.", nameof(note));
        AddEvent(atUtc ?? DateTimeOffset.UtcNow, by, Status, note.Trim());
    }

    public static string Label(ServiceJobStatus s) => s switch
    {
        ServiceJobStatus.Received        => "Received",
        ServiceJobStatus.InRepair        => "In repair",
        ServiceJobStatus.SentOut         => "Sent out",
        ServiceJobStatus.WaitingForParts => "Waiting for parts",
        ServiceJobStatus.Ready           => "Ready to collect",
        ServiceJobStatus.Delivered       => "Delivered",
        ServiceJobStatus.Cancelled       => "Cancelled",
        _ => s.ToString(),
    };

    private string DefaultNote(ServiceJobStatus to) => to switch
    {
        ServiceJobStatus.SentOut   => "Sent to " + SentTo + (string.IsNullOrWhiteSpace(ExternalReference)
            ? string.Empty : " (ref " + ExternalReference + ")"),
        ServiceJobStatus.Delivered => "Delivered to the customer",
        _ => Label(to),
    };

    /// <summary>
    /// Events are appended, never edited; past HistoryMax (200) the oldest are dropped, so the
    /// trail holds the latest 200.
    /// </summary>
    private void AddEvent(DateTimeOffset at, string by, ServiceJobStatus status, string note)
    {
        var list = History.ToList();
        list.Add(new ServiceJobEvent(at, string.IsNullOrWhiteSpace(by) ? "-" : by.Trim(),
            status, Clip(note, LongTextMax) ?? string.Empty));
        // Trimming runs after adding, so the new event is always kept.
        if (list.Count > HistoryMax) list = list.Skip(list.Count - HistoryMax).ToList();
        HistoryJson = JsonSerializer.Serialize(list, Json);
    }

    private static Guid? NullIfEmpty(Guid? id) => id is { } g && g != Guid.Empty ? g : null;
    /// <summary>
    /// Whitespace-only turns into null, and the trimmed text is cut to max characters, not words.
    /// </summary>
    private static string? Clip(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= max ? s.Trim() : s.Trim()[..max];
    /// <summary>
    /// Used where a field may not be empty: blank input throws with the given message instead of
    /// storing null.
    /// </summary>
    private static string Required(string? s, string message, int max) =>
        Clip(s, max) ?? throw new ArgumentException(message);

    private static string Phone(string? s)
    {
        var t = (s ?? string.Empty).Trim();
        // Only digits count, so "+91 98765-43210" is 12 digits and passes; spaces and signs are
        // kept in what is stored.
        var digits = t.Count(char.IsDigit);
        if (digits < 6 || digits > 15)
            throw new ArgumentException("Enter the customer's phone number (6 to 15 digits).", nameof(s));
        // Stored text is cut to PhoneMax (20) even when the digit count passed.
        return t.Length <= PhoneMax ? t : t[..PhoneMax];
    }
}
