namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// One POS bill's presentation detail for the print host: the operator who raised it, the counter,
/// when it was taken and how it was paid. Each payment line has a mode label and that mode's amount.
/// The money figures (cash received, change, discount) default to zero when none were recorded.
/// </summary>
public sealed record PrintPosDetails(
    string? Cashier,
    string? Counter,
    DateTime? Time,
    IReadOnlyList<(string Mode, decimal Amount)>? Payments,
    decimal CashReceived = 0m,
    decimal Change = 0m,
    decimal Discount = 0m);

/// <summary>
/// Bill-to-print detail that has no column of its own on the sales/order line entity: IRN and
/// e-way bill numbers, the note/payment/order/dispatch/destination block, and the place-of-supply
/// pair. Every field defaults to null.
/// </summary>
public sealed record PrintInvoiceDetails
{
    /// <summary>NIC IRN Acknowledgement No.</summary>
    public string? IrnAckNo { get; init; }

    /// <summary>NIC IRN Acknowledgement Date.</summary>
    public DateOnly? IrnAckDate { get; init; }

    /// <summary>The NIC-issued signed QR payload.</summary>
    public string? IrnQr { get; init; }

    /// <summary>NIC E-Way Bill number.</summary>
    public string? EWayBillNo { get; init; }

    /// <summary>Delivery note number.</summary>
    public string? DeliveryNote { get; init; }

    /// <summary>Payment terms line.</summary>
    public string? PaymentTerms { get; init; }

    /// <summary>Other references line.</summary>
    public string? OtherReferences { get; init; }

    /// <summary>Buyer's Order No.</summary>
    public string? BuyersOrderNo { get; init; }

    /// <summary>Buyer's Order Date.</summary>
    public DateOnly? BuyersOrderDate { get; init; }

    // --- Delivery Note challan model fields ---

    /// <summary>Dispatch document number.</summary>
    public string? DispatchDocNo { get; init; }

    /// <summary>Delivery note date.</summary>
    public DateOnly? DeliveryNoteDate { get; init; }

    /// <summary>Dispatched-through conveyance mode.</summary>
    public string? DispatchedThrough { get; init; }

    /// <summary>Destination / place of delivery.</summary>
    public string? Destination { get; init; }

    // --- Transport print fields ---

    /// <summary>LR/RR No.</summary>
    public string? LrRrNo { get; init; }

    /// <summary>Transporter vehicle number.</summary>
    public string? VehicleNo { get; init; }

    /// <summary>Terms of delivery.</summary>
    public string? TermsOfDelivery { get; init; }

    /// <summary>2-digit GST state code of the buyer (place of supply).</summary>
    public string? BuyerStateCode { get; init; }

    /// <summary>2-digit GST state code of the delivery/ship-to state.</summary>
    public string? ShipToStateCode { get; init; }

    /// <summary>The bill print's own "No." column caption.</summary>
    public string? NumberLabel { get; init; }

    /// <summary>
    /// NumberLabel for a document category: invoices read "Invoice No.", orders "Order No.",
    /// quotations "Quotation No.", delivery notes "Challan No.", notes "Note No.", anything else
    /// "Voucher No.".
    /// </summary>
    public static string NumberLabelFor(string? category) => category switch
    {
        "Sales" or "PosInvoice" or "Purchase" => "Invoice No.",
        "SalesOrder" or "PurchaseOrder" => "Order No.",
        "Quotation" => "Quotation No.",
        "DeliveryNote" => "Challan No.",
        "CreditNote" or "DebitNote" or "ReceiptNote" => "Note No.",
        _ => "Voucher No."
    };
}
