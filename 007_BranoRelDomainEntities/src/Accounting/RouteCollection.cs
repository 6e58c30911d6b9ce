using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A field-collection run: one line man covering one route, bringing back the cash for the
/// bills he collected, posted against the line man's cash ledger through a Receipt voucher.
/// </summary>
public class RouteCollection : BaseAuditableEntity, ICompanyScoped
{
    public const int MaxNumberLength = 30;

    public const int MaxVoucherNumberLength = 50;

    public const int MaxTextLength = 100;

    public const int MaxPhoneLength = 20;

    public const int MaxRemarksLength = 500;

    public Guid CompanyId { get; private set; }

    public Guid? BranchId { get; private set; }

    public string Number { get; private set; } = string.Empty;

    /// <summary>The run's business date - the day the money was brought in.</summary>
    public DateOnly CollectionDate { get; private set; }

    /// <summary>The route the run covers.</summary>
    public Guid? RouteId { get; private set; }

    /// <summary>Snapshot of the route's name at run time.</summary>
    public string? RouteName { get; private set; }

    /// <summary>The load sheet tied to this run.</summary>
    public Guid? LoadSheetId { get; private set; }

    public string? LoadSheetNumber { get; private set; }

    /// <summary>The line man's own cash ledger.</summary>
    public Guid CashLedgerId { get; private set; }

    /// <summary>
    /// The Receipt voucher of the run. NULL until a receipt is attached.
    /// </summary>
    public Guid? ReceiptVoucherId { get; private set; }

    /// <summary>
    /// Voucher number stored alongside the id for quick display.
    /// </summary>
    public string? ReceiptVoucherNumber { get; private set; }

    public string CollectorName { get; private set; } = string.Empty;

    public string? CollectorPhone { get; private set; }

    /// <summary>
    /// JSON snapshot of the run's lines.
    /// </summary>
    public string LinesJson { get; private set; } = "[]";

    public int CustomerCount { get; private set; }

    public decimal TotalAmount { get; private set; }

    public RouteCollectionStatus Status { get; private set; } = RouteCollectionStatus.Collected;

    /// <summary>When the line man's cash was handed over at the office.</summary>
    public DateTimeOffset? HandedOverAtUtc { get; private set; }

    /// <summary>Who received the line man's cash at the office.</summary>
    public string? HandedOverTo { get; private set; }

    /// <summary>The amount actually handed over.</summary>
    public decimal? HandedOverAmount { get; private set; }

    /// <summary>Short note about the hand-over.</summary>
    public string? HandOverNote { get; private set; }

    /// <summary>Reason captured when the run is cancelled.</summary>
    public string? CancelReason { get; private set; }

    public string? Remarks { get; private set; }

    private RouteCollection()
    {
    }

    /// <summary>
    /// Starts in Collected status with no lines, a total of 0 and no receipt.
    /// </summary>
    public RouteCollection(
        Guid companyId,
        Guid? branchId,
        string number,
        DateOnly collectionDate,
        string collectorName,
        Guid cashLedgerId)
    {
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));
        if (cashLedgerId == Guid.Empty)
            throw new ArgumentException("Choose the cash ledger.", nameof(cashLedgerId));
        if (string.IsNullOrWhiteSpace(collectorName))
            throw new ArgumentException("Enter who collected the money (line manager).", nameof(collectorName));

        CompanyId = companyId;
        BranchId = branchId;

        // Clip returns null for blank input even though Number is non-nullable, so a blank number
        // is stored as null.
        Number = Clip(number, MaxNumberLength);
        CollectionDate = collectionDate;
        // Over-long names are silently cut to 100 characters, not rejected.
        CollectorName = Clip(collectorName, MaxTextLength);
        CashLedgerId = cashLedgerId;
    }

    public void SetSource(Guid? routeId, string? routeName, Guid? loadSheetId, string? loadSheetNumber)
    {
        // An empty Guid is stored as null, so "no route" has a single form.
        RouteId = routeId is { } r && r != Guid.Empty ? r : null;
        RouteName = Clip(routeName, MaxTextLength);
        LoadSheetId = loadSheetId is { } l && l != Guid.Empty ? l : null;
        LoadSheetNumber = Clip(loadSheetNumber, MaxNumberLength);
    }

    public void SetDetails(string? collectorPhone, string? remarks)
    {
        CollectorPhone = Clip(collectorPhone, MaxPhoneLength);
        Remarks = Clip(remarks, MaxRemarksLength);
    }

    /// <summary>
    /// Update the per-line JSON snapshot together with the customer count and total.
    /// </summary>
    public void SetLines(string linesJson, int customers, decimal total)
    {
        // TotalAmount is taken as given and not checked against LinesJson. Only the customer count
        // is floored at 0.
        LinesJson = string.IsNullOrWhiteSpace(linesJson) ? "[]" : linesJson;
        CustomerCount = Math.Max(0, customers);
        TotalAmount = total;
    }

    public void Renumber(string number) => Number = Clip(number, MaxNumberLength);

    /// <summary>
    /// No status check here, so a receipt can be attached or replaced even on a cancelled run.
    /// </summary>
    public void AttachReceipt(Guid voucherId, string voucherNumber)
    {
        ReceiptVoucherId = voucherId;
        ReceiptVoucherNumber = Clip(voucherNumber, MaxVoucherNumberLength);
    }

    /// <summary>
    /// Record that the line man's cash was handed over. Not allowed once the run is cancelled
    /// or already handed over; the amount is recorded as given, never adjusted against the total.
    /// </summary>
    public void HandOver(string receivedBy, decimal amount, string? note)
    {
        // HandOver is allowed only from Collected: the Cancelled and HandedOver states are final
        // here.
        if (Status == RouteCollectionStatus.Cancelled)
            throw new InvalidOperationException("This line receipt is cancelled.");
        if (Status == RouteCollectionStatus.HandedOver)
            throw new InvalidOperationException("This line receipt was already handed over to the office.");
        if (string.IsNullOrWhiteSpace(receivedBy))
            throw new InvalidOperationException("Enter who received the cash at the office.");
        // Zero is allowed. 10.005 is stored as 10.01.
        if (amount < 0m)
            throw new InvalidOperationException("The amount handed over cannot be negative.");

        HandedOverTo = Clip(receivedBy, MaxTextLength);
        HandedOverAmount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        HandOverNote = Clip(note, MaxRemarksLength);
        // Stamped with the server clock, not the CollectionDate.
        HandedOverAtUtc = DateTimeOffset.UtcNow;
        Status = RouteCollectionStatus.HandedOver;
    }

    public void Cancel(string reason)
    {
        if (Status == RouteCollectionStatus.Cancelled)
            throw new InvalidOperationException("This line receipt is already cancelled.");
        // Once the cash is with the office, the run cannot be cancelled; the correction has to be
        // made through accounting entries.
        if (Status == RouteCollectionStatus.HandedOver)
            throw new InvalidOperationException(
                "The cash of this line receipt is already with the office - it cannot be cancelled. Pass a correcting entry instead.");

        // A blank reason is stored as "Cancelled", so a cancelled run always has a reason.
        CancelReason = Clip(string.IsNullOrWhiteSpace(reason) ? "Cancelled" : reason, MaxRemarksLength);
        Status = RouteCollectionStatus.Cancelled;
    }

    /// <summary>
    /// Update the per-line JSON snapshot only, with no other field touched. Empty / null
    /// payloads preserve the existing snapshot.
    /// </summary>
    public void UpdateLinesJson(string linesJson)
    {
        // Differs from SetLines, which resets a blank payload to "[]".
        LinesJson = string.IsNullOrWhiteSpace(linesJson) ? LinesJson : linesJson;
    }

    /// <summary>
    /// Trims the text, turns blank into null and cuts it to max: "  abc  " with max 2 becomes "ab".
    /// </summary>
    private static string? Clip(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        var trimmed = s.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
