namespace ElraTro.Desktop.Core.Compliance;

/// <summary>E-invoice (IRN) and e-way bill rules for the taxpayer's GST registered turnover. Pure.</summary>
public static class EComplianceRules
{
    public const string EInvoicePortal = "https://einvoice1.gst.gov.in";
    public const string EWayBillPortal = "https://ewaybillgst.gov.in";

    /// <summary>Standard e-way bill value threshold at or beyond which the movement document is required.</summary>
    public static readonly decimal DefaultEWayBillLimit = 50_000m;

    /// <summary>Decides whether a sales/POS invoice needs each document.</summary>
    public static EComplianceNeed Check(
        bool isSalesOrPos, bool eInvoiceOn, bool eWayBillOn, decimal eWayBillLimit,
        string? buyerGstin, decimal invoiceValue, bool hasIrn)
    {
        // Only sales and POS invoices are in scope; any other kind needs neither document and gets
        // an empty reason.
        if (!isSalesOrPos) return new EComplianceNeed(false, false, string.Empty);
        // A zero or negative limit means none was configured, so the standard limit applies; e.g.
        // a limit of 0 with a value of 60,000 still needs a bill.
        var limit = eWayBillLimit <= 0 ? DefaultEWayBillLimit : eWayBillLimit;

        // An invoice that already carries an IRN is never flagged again, and a missing or
        // malformed buyer GSTIN means no e-invoice is needed.
        var neeedInvoice = eInvoiceOn && !hasIrn && IsValidGstin(buyerGstin);
        var needBill = eWayBillOn && invoiceValue >= limit;

        var reasons = new List<string>();
        // The null-forgiving operator holds because a true result implies IsValidGstin accepted a
        // non-blank value.
        if (neeedInvoice) reasons.Add($"e-Invoice - the buyer is GST registered ({buyerGstin!.Trim().ToUpperInvariant()})");
        if (needBill) reasons.Add($"e-Way Bill - the bill value ₹{invoiceValue:N2} is ₹{limit:N0} or more");
        return new EComplianceNeed(neeedInvoice, needBill, string.Join("; ", reasons));
    }

    /// <summary>Whether a GSP credential set is complete enough to submit with.</summary>
    public static bool GspReady(string? provider, string? apiKey, string? portalUser)
        => !string.IsNullOrWhiteSpace(provider) && !string.IsNullOrWhiteSpace(apiKey) && !string.IsNullOrWhiteSpace(portalUser);

    /// <summary>Format check for a 15 character GSTIN: two state digits, the PAN, then an entity character.</summary>
    public static bool IsValidGstin(string? gstin)
    {
        if (string.IsNullOrWhiteSpace(gstin)) return false;
        var value = gstin.Trim().ToUpperInvariant();
        if (value.Length != 15) return false;

        // Both state digits are checked before parsing, so int.Parse cannot throw here.
        if (!char.IsDigit(value[0]) || !char.IsDigit(value[1])) return false;
        var stateCode = int.Parse(value[..2]);
        // Only "00" fails this range check, since two digits cannot exceed 99.
        if (stateCode is < 1 or > 99) return false;
        // Positions 2 to 11 carry the PAN: five letters, four digits, one letter.
        for (var i = 2; i < 7; i++) if (value[i] is < 'A' or > 'Z') return false;
        for (var i = 7; i < 11; i++) if (!char.IsDigit(value[i])) return false;
        if (value[11] is < 'A' or > 'Z') return false;
        if (!char.IsLetterOrDigit(value[12])) return false;
        // The fourteenth character must be a literal 'Z'.
        if (value[13] != 'Z') return false;
        return char.IsLetterOrDigit(value[14]);
    }

    /// <summary>An e-way bill number is twelve digits.</summary>
    public static bool IsValidEWayBillNo(string? no)
        => !string.IsNullOrWhiteSpace(no) && no.Trim().Length == 12 && no.Trim().All(char.IsDigit);

    /// <summary>An IRP invoice reference number is a 64 character hexadecimal hash.</summary>
    public static bool IsValidIrn(string? irn)
        => !string.IsNullOrWhiteSpace(irn) && irn.Trim().Length == 64 && irn.Trim().All(Uri.IsHexDigit);

    /// <summary>Strips spaces and dashes and upper-cases a vehicle number as the portal expects.</summary>
    public static string? NormaliseVehicle(string? vehicle)
        => string.IsNullOrWhiteSpace(vehicle) ? null : new string(vehicle.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
