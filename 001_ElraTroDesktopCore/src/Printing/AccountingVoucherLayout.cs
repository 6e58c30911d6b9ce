/*
 * Decides whether a voucher prints as an accounting voucher, and builds the printable body for it.
 * The body has a left and a right column of ledger rows, optional bill references under each row,
 * a total, a narration and a reference. Build picks the kind from the category and splits the
 * posted lines by side. It turns each line into a row, merges rows that share a ledger and side,
 * and rounds amounts to two decimals. Sample feeds fixed lines through Build for the designer
 * preview, then adds who entered it and the current time.
 */
using System.Globalization;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Shared by the accounting PDF and the on-screen preview so what's
/// shown is what's printed.
/// </summary>
public static class AccountingVoucherLayout
{
    /// <summary>Categories that print as invoices; a zero-item, non-invoice
    /// category is an accounting voucher.</summary>
    private static readonly HashSet<string> InvoiceCategories = new(StringComparer.Ordinal)
    {
        "Sales", "Purchase", "PosInvoice", "SalesOrder", "Quotation", "DeliveryNote",
        "PurchaseOrder", "ReceiptNote", "RejectionIn", "RejectionOut", "MaterialIn",
        "MaterialOut", "StockJournal", "PhysicalStock", "ManufacturingJournal",
    };

    /// <summary>
    /// Categories missing here fall back to the type name in Build, unless an explicit title is
    /// passed.
    /// </summary>
    private static readonly Dictionary<string, string> Titles = new(StringComparer.Ordinal)
    {
        ["Receipt"] = "Receipt Voucher",
        ["Payment"] = "Payment Voucher",
        ["Contra"] = "Contra Voucher",
        ["Journal"] = "Journal Voucher",
        ["ReversingJournal"] = "Reversing Journal",
        ["Memorandum"] = "Memorandum Voucher",
        ["CreditNote"] = "Credit Note",
        ["DebitNote"] = "Debit Note",
    };

    /// <summary>
    /// The category match is ordinal and case-sensitive. For example, ("Receipt", 0) is true,
    /// ("Sales", 0) is false, and any category with items is false. An unknown category or "sales"
    /// with zero items counts as accounting.
    /// </summary>
    public static bool IsAccounting(string category, int itemCount) =>
        itemCount == 0 && !InvoiceCategories.Contains(category);

    /// <summary>
    /// CreditNote, DebitNote, Memorandum, ReversingJournal and any unknown category map to Journal,
    /// so they print in one column.
    /// </summary>
    public static AccountingVoucherKind KindOf(string category) => category switch
    {
        "Receipt" => AccountingVoucherKind.Receipt,
        "Payment" => AccountingVoucherKind.Payment,
        "Contra" => AccountingVoucherKind.Contra,
        _ => AccountingVoucherKind.Journal,
    };

    /// <summary>
    /// Unrecognised reference types print unchanged.
    /// </summary>
    public static string RefLabel(string refType) => refType switch
    {
        "AgainstReference" => "Agst Ref",
        "NewReference" => "New Ref",
        "Advance" => "Advance",
        "OnAccount" => "On Account",
        _ => refType,
    };

    /// <summary>Groups the posted lines into the voucher body. <paramref name="lines"/>
    /// are the ledger rows the voucher posted; the debit/credit totals are the
    /// persisted voucher's, quoted on the Total row of a journal.</summary>
    public static AccountingVoucherModel Build(
        string category,
        string typeName,
        IReadOnlyList<VoucherPrintLine> lines,
        decimal debitTotal,
        decimal creditTotal,
        string? narration,
        string? reference,
        bool billWise = true,
        string? title = null)
    {
        var kind = KindOf(category);
        // The trimmed narration is also passed to Row, which drops any line note identical to it.
        var narr = string.IsNullOrWhiteSpace(narration) ? null : narration.Trim();
        // Receipts list the credited parties; every other kind lists the debited side.
        var accountIsDebit = kind != AccountingVoucherKind.Receipt;

        // Journal → every line in one column; the rest split by side, the
        // counter side printed without bills or notes.
        var left = kind == AccountingVoucherKind.Journal
            ? Merge(lines.Select(l => Row(l, narr, billWise)))
            : Merge(lines.Where(l => l.IsDebit == accountIsDebit).Select(l => Row(l, narr, billWise)));
        // For a Receipt, accountIsDebit is false. So in the sample, the left column is the
        // credited customer (5000 with two bills) and the right column is Cash. The counter side
        // never shows bills or notes.
        var right = kind == AccountingVoucherKind.Journal
            ? []
            : Merge(lines.Where(l => l.IsDebit != accountIsDebit)
                .Select(l => Row(l, narr, false) with { Note = null }));

        // A journal carries no right-hand column, so its Total is the larger
        // of the persisted totals.
        var total = Round(kind == AccountingVoucherKind.Journal
            ? Math.Max(debitTotal, creditTotal)
            : left.Sum(a => a.Amount));

        // An explicit non-blank title wins, then the friendly title, then the type name.
        var head = !string.IsNullOrWhiteSpace(title) ? title.Trim()
            : (Titles.TryGetValue(category, out var friendly) ? friendly : typeName);

        // For non-journals the total is the left column's summed Amount rather than the persisted
        // totals. For a journal with totals 1500 and 1500, it is 1500.
        return new AccountingVoucherModel(kind, head, left, right, total, narr,
            string.IsNullOrWhiteSpace(reference) ? null : reference.Trim());
    }

    private static AccountingRow Row(VoucherPrintLine l, string? narration, bool billWise)
    {
        // Bills appear only when billWise is set. A null Bills list counts as empty, zero-amount
        // bills are dropped, and a null reference becomes an empty string.
        var bills = billWise
            ? (l.Bills ?? Array.Empty<VoucherPrintBill>())
                .Where(b => b.Amount != 0)
                .Select(b => new AccountingBillRow(RefLabel(b.RefType), b.Reference ?? string.Empty, b.Amount, b.DueDate))
                .ToList()
            : [];
        var note = string.IsNullOrWhiteSpace(l.Note) ? null : l.Note.Trim();
        // Amount goes into Debit or Credit by side, and the other side gets 0. A note is kept only
        // if it is non-blank, differs from the trimmed narration, and the row has no bills.
        return new AccountingRow(l.Ledger, l.Amount,
            l.IsDebit ? l.Amount : 0, l.IsDebit ? 0 : l.Amount, bills,
            note != null && note != narration && bills.Count == 0 ? note : null);
    }

    private static List<AccountingRow> Merge(IEnumerable<AccountingRow> rows)
    {
        var merged = new List<AccountingRow>();
        foreach (var r in rows)
        {
            // Rows match on ledger name and side, where the side is read from Debit > 0. The first
            // occurrence keeps its position.
            var idx = merged.FindIndex(o => o.Name == r.Name && o.Debit > 0 == r.Debit > 0);
            if (idx < 0)
            {
                merged.Add(r);
                continue;
            }
            var o = merged[idx];
            // Notes from merged rows join with "; ", skipping empty ones. When both are empty the
            // merged note is null.
            var note = string.Join("; ", new[] { o.Note, r.Note }.Where(x => !string.IsNullOrEmpty(x)));
            // Sums are re-rounded after each merge. Two debit rows for one ledger of 100.005 and
            // 50 give 150.01, and their bill lists are concatenated.
            merged[idx] = o with
            {
                Amount = Round(o.Amount + r.Amount),
                Debit = Round(o.Debit + r.Debit),
                Credit = Round(o.Credit + r.Credit),
                Bills = o.Bills.Concat(r.Bills).ToList(),
                Note = note.Length == 0 ? null : note,
            };
        }
        return merged;
    }

    /// <summary>Sample accounting body for the template designer's live preview.</summary>
    public static AccountingVoucherModel Sample(string document, string enteredBy)
    {
        // Builds a bill against a reference with no due date.
        static VoucherPrintBill Agst(string r, decimal b) => new("AgainstReference", r, b, null);
        // Only the Receipt sample sets CollectedBy and only the Payment sample sets a reference.
        // Any other document name yields the journal sample.
        var model = document switch
        {
            "Receipt" => Build("Receipt", "Receipt",
                [
                    new VoucherPrintLine("Cash", true, 5000m, null),
                    new VoucherPrintLine("Sample Customer Pvt Ltd", false, 5000m, null,
                        [Agst("SA/2526/0001", 3000m), Agst("SA/2526/0007", 2000m)]),
                ], 5000m, 5000m, "Being cash received against bills", null) with { CollectedBy = "Field Agent (Route 3)" },
            "Payment" => Build("Payment", "Payment",
                [
                    new VoucherPrintLine("Sample Supplier & Co", true, 12000m, null,
                        [Agst("PI-778", 10000m), new VoucherPrintBill("Advance", null, 2000m, null)]),
                    new VoucherPrintLine("HDFC Bank A/c", false, 12000m, null),
                ], 12000m, 12000m, "Being payment made by NEFT", "UTR 412233445566"),
            _ => Build("Journal", "Journal",
                [
                    new VoucherPrintLine("Depreciation", true, 1500m, null),
                    new VoucherPrintLine("Furniture & Fixtures", false, 1500m, null),
                ], 1500m, 1500m, "Being depreciation provided for the month", null),
        };
        // A blank enteredBy becomes "Accounts User". The time is taken on each call.
        return model with
        {
            EnteredBy = string.IsNullOrWhiteSpace(enteredBy) ? "Accounts User" : enteredBy,
            EnteredAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// Rounds to two places with midpoints away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Entered date and time, shown in local time.</summary>
    public static string Stamp(DateTimeOffset utc) =>
        utc.ToLocalTime().ToString("dd-MMM-yyyy hh:mm tt", CultureInfo.InvariantCulture);
}
