/*
 * Builds a printable A4 line receipt sheet as one HTML string, and builds the text message sent to
 * each customer on the sheet. ToHtml turns each collection line into a table row, then places the
 * rows into a page that also holds header details, totals, an optional cancellation banner,
 * remarks and hand-over details. All free text goes through E before it reaches the markup.
 * Amounts go through the same Money formatter that the messages use, so the printed and sent
 * figures match.
 */
using System.Net;
using System.Text;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>The line (block) receipt sheet: who collected, from which customers, against which invoices, the balance
/// before/after, and signature spaces. Self-contained A4 HTML (no external assets).</summary>
public static class RouteCollectionPrint
{
    /// <summary>
    /// Every name, note, number or reason is HTML-encoded here before it is placed in the page. A
    /// null value becomes an empty string.
    /// </summary>
    private static string E(string v) => WebUtility.HtmlEncode(v ?? string.Empty);
    /// <summary>
    /// Rounds to 2dp (midpoint away from zero) and uses en-IN digit grouping, so 1234567.5 prints
    /// as "12,34,567.50".
    /// </summary>
    private static string M(decimal v) => RouteCollectionRules.Money(v);
    private static string Day(DateOnly d) => d.ToString("dd-MM-yyyy");

    /// <summary>
    /// Only "HandedOver" is given a display label; any other status is returned unchanged.
    /// </summary>
    public static string StatusLabel(string status) => status == "HandedOver" ? "Handed over" : status;

    /// <summary>
    /// Each allocation is named by its invoice number, or by its bill reference when there is no
    /// invoice number. The receipt voucher number falls back to the sheet number.
    /// </summary>
    public static string LineMessage(RouteCollectionDto r, RouteCollectionLineDto line, string companyName) =>
        RouteCollectionRules.Message(companyName, line.Name ?? string.Empty, line.Amount, r.CollectionDate,
            r.ReceiptVoucherNumber ?? r.Number,
            line.Allocations.Select(a => a.InvoiceNumber ?? a.BillReference).ToList(),
            line.BalanceAfter, r.CollectorName ?? string.Empty);

    public static string ToHtml(RouteCollectionDto r, string companyName)
    {
        var rows = new StringBuilder();
        // Numbers the rows 1, 2, 3 in sheet order for the # column.
        var n = 0;
        foreach (var line in r.Lines)
        {
            n++;
            // Produces an empty string when the line has no allocations; otherwise each invoice is
            // followed by its amount in grey, for example "INV-1 (1,000.00), INV-2 (250.00)".
            var inv = string.Join(", ", line.Allocations.Select(a => E(a.InvoiceNumber ?? a.BillReference) + " <span class=\"m\">(" + M(a.Amount) + ")</span>"));
            // Only a positive advance is printed. The line break is added only when invoice text
            // comes before it, so a pure advance line shows just "On account 500.00".
            var adv = line.OnAccount > 0 ? (inv.Length > 0 ? "<br>" : string.Empty) + "On account " + M(line.OnAccount) : string.Empty;
            // Phone and note rows are left out when they are blank. The three balance columns are
            // right-aligned.
            rows.Append($"<tr><td class=\"n\">{n}</td><td><b>{E(line.Name)}</b>{(string.IsNullOrWhiteSpace(line.Phone) ? string.Empty : "<div class=\"m\">" + E(line.Phone) + "</div>")}</td>")
                .Append($"<td>{inv}{adv}{(string.IsNullOrWhiteSpace(line.Note) ? string.Empty : "<div class=\"m\">" + E(line.Note) + "</div>")}</td>")
                .Append($"<td class=\"r\">{M(line.BalanceBefore)}</td><td class=\"r\"><b>{M(line.Amount)}</b></td><td class=\"r\">{M(line.BalanceAfter)}</td></tr>");
        }
        // In a $$ raw string, single braces stay literal CSS braces and only double braces
        // interpolate. The footer prints the stored CustomerCount and TotalAmount instead of
        // summing the rows. The hand-over time is converted from UTC using the server's local time
        // zone.
        return $$"""
<!DOCTYPE html><html><head><meta charset="utf-8"><title>Line receipt {{E(r.Number)}}</title><style>
@page { size: A4; margin: 12mm; }
body { font-family: Arial, Helvetica, sans-serif; font-size: 12px; color: #111; }
.top { display: flex; justify-content: space-between; align-items: flex-start; border-bottom: 2px solid #111; padding-bottom: 6px; }
.co { font-size: 18px; font-weight: 700; } .title { font-size: 15px; font-weight: 700; letter-spacing: .5px; margin-top: 2px; }
table.meta td, table.meta th { padding: 1px 6px; text-align: left; font-size: 11.5px; } table.meta th { color: #555; font-weight: 600; }
table.lines { width: 100%; border-collapse: collapse; margin-top: 10px; }
table.lines th, table.lines td { border: 1px solid #999; padding: 4px 6px; vertical-align: top; }
table.lines th { background: #f1f1f1; font-size: 11px; text-transform: uppercase; }
.r { text-align: right; white-space: nowrap; } .n { width: 22px; text-align: center; } .m { color: #555; font-size: 10.5px; }
tfoot td { font-weight: 700; background: #fafafa; }
.sig { display: flex; gap: 24px; margin-top: 46px; } .sig div { flex: 1; border-top: 1px solid #111; padding-top: 4px; text-align: center; color: #333; }
.ho { margin-top: 10px; } .cx { color: #b00020; font-weight: 700; font-size: 14px; }
</style></head><body>
<div class="top"><div>{{(string.IsNullOrWhiteSpace(companyName) ? string.Empty : "<div class=\"co\">" + E(companyName) + "</div>")}}<div class="title">LINE RECEIPT {{E(r.Number)}}</div></div>
<table class="meta">
<tr><th>Date</th><td>{{Day(r.CollectionDate)}}</td><th>Receipt voucher</th><td>{{E(r.ReceiptVoucherNumber ?? "-")}}</td></tr>
<tr><th>Route</th><td>{{E(r.RouteName ?? "-")}}</td><th>Load sheet</th><td>{{E(r.LoadSheetNumber ?? "-")}}</td></tr>
<tr><th>Collected by</th><td>{{E(r.CollectorName)}}{{(string.IsNullOrWhiteSpace(r.CollectorPhone) ? string.Empty : " · " + E(r.CollectorPhone))}}</td><th>Cash account</th><td>{{E(r.CashLedgerName ?? "-")}}</td></tr>
</table></div>
{{(r.Status == "Cancelled" ? "<p class=\"cx\">CANCELLED" + (string.IsNullOrWhiteSpace(r.CancelReason) ? string.Empty : " - " + E(r.CancelReason)) + "</p>" : string.Empty)}}
<table class="lines"><thead><tr><th>#</th><th>Customer</th><th>Invoices paid</th><th class="r">Balance before</th><th class="r">Received</th><th class="r">Balance after</th></tr></thead>
<tbody>{{rows}}</tbody>
<tfoot><tr><td></td><td colspan="3">{{r.CustomerCount}} customer(s)</td><td class="r">Rs. {{M(r.TotalAmount)}}</td><td></td></tr></tfoot></table>
{{(string.IsNullOrWhiteSpace(r.Remarks) ? string.Empty : "<p>Remarks: " + E(r.Remarks) + "</p>")}}
{{(r.HandedOverAtUtc is { } ho ? $"<p class=\"ho\">Handed over to <b>{E(r.HandedOverTo)}</b>: Rs. {M(r.HandedOverAmount ?? 0)} on {ho.ToLocalTime():dd-MM-yyyy HH:mm}{(string.IsNullOrWhiteSpace(r.HandOverNote) ? string.Empty : " - " + E(r.HandOverNote))}</p>" : string.Empty)}}
<div class="sig"><div>Collected by (line manager)</div><div>Cash counted &amp; received by (office)</div><div>Authorised signatory</div></div>
</body></html>
""";
    }
}
