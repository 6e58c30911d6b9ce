/*
 * Builds two printable HTML documents from one LoadSheetData and writes either one to a file that
 * is opened through the shell. The first is an A4 load sheet with item-wise and drop-wise tables
 * and an optional item × drop matrix. The second is an 80mm two-page sales invoice list. BuildHtml
 * and BuildInvoiceListHtml only return strings. The two public SaveAndOpen methods pass that
 * string and a file-name suffix to SaveAndOpenCoreAsync, which writes the file and launches it.
 * Both documents embed a script that calls window.print 300 ms after load, so opening the file
 * starts printing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Prints a saved load sheet: the HTML lands in Documents\ElraTro Exports
/// and opens in the default browser, which brings up its print dialog.
/// </summary>
public static class LoadSheetPrint
{
    /// <summary>
    /// Null becomes an empty string, so optional fields render blank instead of throwing.
    /// HtmlEncode escapes markup characters and quotes, so names stay inert inside cells and inside
    /// the title attribute of the matrix header.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// hideAmounts removes the Value box and the bill value and party balance columns.
    /// matrixMaxDrops is the largest bill count for which the item × drop matrix is still printed.
    /// </summary>
    public static string BuildHtml(LoadSheetData sheet, string companyName, bool hideAmounts, int matrixMaxDrops = 10)
    {
        var showAmounts = !hideAmounts;
        // KPI boxes and table footers read these stored totals rather than summing the rows being
        // printed.
        var t = sheet.Totals;
        var sb = new StringBuilder();

        // The @page rule sets A4 with 10mm margins. The closing tr rule keeps each table row on
        // one printed page.
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Load Sheet ")
          .Append(E(sheet.Number)).Append("</title><style>")
          .Append("@page{size:A4;margin:10mm}*{box-sizing:border-box}body{font-family:'Segoe UI',Arial,sans-serif;color:#111827;font-size:11px;margin:0}")
          .Append(".top{display:flex;justify-content:space-between;align-items:flex-start;gap:16px;border-bottom:2px solid #1f2937;padding-bottom:8px}")
          .Append(".co{font-size:15px;font-weight:700}.title{font-size:18px;font-weight:800;letter-spacing:.5px}.title span{font-weight:600;color:#374151}")
          .Append("table.meta th{text-align:left;color:#6b7280;font-weight:600;padding:1px 8px 1px 0}table.meta td{padding:1px 14px 1px 0;font-weight:600}")
          .Append(".kpis{display:flex;gap:8px;margin:8px 0 4px}.kpis div{flex:1;border:1px solid #d1d5db;border-radius:6px;padding:5px 8px;color:#6b7280;font-size:10px}")
          .Append(".kpis b{display:block;color:#111827;font-size:14px}h2{font-size:12px;margin:12px 0 4px;text-transform:uppercase;letter-spacing:.6px;color:#1f2937}")
          .Append("table.grid{width:100%;border-collapse:collapse}table.grid th{background:#f3f4f6;border:1px solid #9ca3af;padding:4px 5px;font-size:10px;text-transform:uppercase}")
          .Append("table.grid td{border:1px solid #d1d5db;padding:3px 5px;vertical-align:top}table.grid tfoot td{font-weight:700;background:#f9fafb;border-top:2px solid #6b7280}")
          .Append(".r{text-align:right}.c{text-align:center}.b{font-weight:700}.sub{color:#6b7280;font-size:9.5px}td.chk{width:34px}td.sign{width:90px}")
          .Append(".legend{margin-top:3px;color:#374151;font-size:9.5px;display:flex;flex-wrap:wrap;gap:4px 12px}")
          .Append(".warn{margin:6px 0;padding:5px 8px;border:1px solid #f59e0b;background:#fffbeb;border-radius:4px}")
          .Append(".signs{display:flex;gap:14px;margin-top:26px}.signs div{flex:1;border-top:1px solid #374151;padding-top:3px;text-align:center;color:#374151}")
          .Append("tr{page-break-inside:avoid}</style></head><body>");

        // header
        sb.Append("<div class=\"top\"><div>");
        if (!string.IsNullOrWhiteSpace(companyName)) sb.Append("<div class=\"co\">").Append(E(companyName)).Append("</div>");
        // A null Number marks an unsaved sheet, so the heading shows "(preview)". The <title> gets
        // an empty number in that case.
        sb.Append("<div class=\"title\">LOAD SHEET <span>").Append(sheet.Number is null ? "(preview)" : E(sheet.Number)).Append("</span></div></div>");
        // Missing route, vehicle, driver or helper print an em dash. The driver's phone is
        // appended after a middle dot only when it is not blank.
        sb.Append("<table class=\"meta\">")
          .Append($"<tr><th>Date</th><td>{E(LoadSheetFormat.Date(sheet.SheetDate))}</td><th>Status</th><td>{E(sheet.Status)}</td></tr>")
          .Append($"<tr><th>Route</th><td>{E(sheet.RouteName ?? "—")}</td><th>Vehicle</th><td>{E(sheet.VehicleNumber ?? "—")}</td></tr>")
          .Append($"<tr><th>Driver</th><td>{E(sheet.DriverName ?? "—")}{(string.IsNullOrWhiteSpace(sheet.DriverPhone) ? "" : " · " + E(sheet.DriverPhone))}</td><th>Helper</th><td>{E(sheet.HelperName ?? "—")}</td></tr>")
          .Append("</table></div>");

        sb.Append("<div class=\"kpis\">")
          .Append($"<div><b>{t.Parties}</b>Parties</div><div><b>{t.Bills}</b>Bills</div><div><b>{t.Items}</b>Items</div>")
          .Append($"<div><b>{LoadSheetFormat.Qty(t.Quantity)}</b>Total qty</div><div><b>{LoadSheetFormat.Qty(t.Weight)}</b>Weight</div>");
        // The rupee-prefixed Value box exists only when amounts are shown, so the KPI row has five
        // boxes or six.
        if (showAmounts) sb.Append($"<div><b>₹ {LoadSheetFormat.Amt(t.Amount)}</b>Value</div>");
        sb.Append("</div>");

        // The warning box is emitted only when there is at least one warning, with one line per
        // warning.
        if (sheet.Warnings.Count > 0)
        {
            sb.Append("<div class=\"warn\">");
            foreach (var w in sheet.Warnings) sb.Append("<div>⚠ ").Append(E(w)).Append("</div>");
            sb.Append("</div>");
        }

        // item-wise load list
        sb.Append("<h2>Loading list (item-wise)</h2><table class=\"grid\"><thead><tr><th class=\"c\">#</th><th>Item</th><th>Group</th><th class=\"r\">Load (packs)</th>")
          .Append("<th class=\"r\">Quantity</th><th class=\"r\">Alt. qty</th><th class=\"r\">Weight</th><th class=\"c\">Drops</th><th class=\"c\">✓</th></tr></thead><tbody>");
        // This running row number starts at 1 and does not depend on any field of the item.
        int n = 0;
        foreach (var it in sheet.Items)
        {
            n++;
            sb.Append("<tr><td class=\"c\">").Append(n).Append("</td><td>").Append(E(it.ItemName));
            // The item code is printed as a grey sub-line under the name only when it is present.
            if (!string.IsNullOrWhiteSpace(it.ItemCode)) sb.Append("<div class=\"sub\">").Append(E(it.ItemCode)).Append("</div>");
            sb.Append("</td><td>").Append(E(it.GroupName)).Append("</td><td class=\"r b\">").Append(E(it.PackText)).Append("</td>")
              .Append("<td class=\"r\">").Append(LoadSheetFormat.Qty(it.Quantity)).Append(' ').Append(E(it.UnitName)).Append("</td>")
              .Append("<td class=\"r\">")
              .Append(it.AlternateQuantity is decimal aq ? LoadSheetFormat.Qty(aq) + " " + E(it.AlternateUnitName) : "")
              .Append("</td>")
              .Append("<td class=\"r\">").Append(it.Weight > 0m ? LoadSheetFormat.Qty(it.Weight) : "").Append("</td>")
              .Append("<td class=\"c\">").Append(it.Drops).Append("</td><td class=\"chk\"></td></tr>");
        }
        // colspan 9 matches the nine header columns.
        if (sheet.Items.Count == 0) sb.Append("<tr><td colspan=\"9\" class=\"c\">No items</td></tr>");
        // The footer also spans nine cells: blank #, a label over Item/Group/Load (3), quantity,
        // blank alt qty, weight, blank drops and blank check.
        sb.Append($"</tbody><tfoot><tr><td></td><td colspan=\"3\">Total ({t.Items} items)</td><td class=\"r\">{LoadSheetFormat.Qty(t.Quantity)}</td><td></td>")
          .Append($"<td class=\"r\">{(t.Weight > 0m ? LoadSheetFormat.Qty(t.Weight) : "")}</td><td></td><td></td></tr></tfoot></table>");

        // drop-wise list
        sb.Append("<h2>Drop list (party-wise)</h2><table class=\"grid\"><thead><tr><th class=\"c\">Drop</th><th>Party</th><th>Bill</th><th class=\"c\">Items</th><th class=\"r\">Qty</th>");
        // The header has 6 columns without amounts and 8 with them, which is the colspan choice
        // used in the "No bills" row.
        if (showAmounts) sb.Append("<th class=\"r\">Bill value</th><th class=\"r\">Party balance</th>");
        sb.Append("<th>Received by</th></tr></thead><tbody>");
        foreach (var b in sheet.Bills)
        {
            // Sequence is the drop number. The matrix below uses it as the key for matching item
            // drop details to bills.
            sb.Append("<tr><td class=\"c\">").Append(b.Sequence).Append("</td><td><b>").Append(E(b.PartyName)).Append("</b>");
            if (!string.IsNullOrWhiteSpace(b.PartyAddress)) sb.Append("<div class=\"sub\">").Append(E(b.PartyAddress)).Append("</div>");
            if (!string.IsNullOrWhiteSpace(b.PartyPhone)) sb.Append("<div class=\"sub\">☎ ").Append(E(b.PartyPhone)).Append("</div>");
            sb.Append("</td><td>").Append(E(b.VoucherNumber))
              .Append("<div class=\"sub\">").Append(E(b.Kind)).Append(" · ").Append(LoadSheetFormat.Date(b.VoucherDate)).Append("</div></td>")
              .Append("<td class=\"c\">").Append(b.ItemCount).Append("</td><td class=\"r\">").Append(LoadSheetFormat.Qty(b.Quantity)).Append("</td>");
            if (showAmounts) sb.Append("<td class=\"r\">").Append(LoadSheetFormat.Amt(b.Amount)).Append("</td><td class=\"r\">").Append(LoadSheetFormat.Balance(b.PartyBalance)).Append("</td>");
            // This empty cell under "Received by" is left for a handwritten signature.
            sb.Append("<td class=\"sign\"></td></tr>");
        }
        if (sheet.Bills.Count == 0) sb.Append($"<tr><td colspan=\"{(showAmounts ? 8 : 6)}\" class=\"c\">No bills</td></tr>");
        // The footer has blank, a label over Party+Bill, blank items and qty, then two amount
        // cells when shown, then a blank received-by cell. That gives 6 or 8 cells, matching the
        // header.
        sb.Append($"</tbody><tfoot><tr><td></td><td colspan=\"2\">Total ({t.Parties} parties, {t.Bills} bills)</td><td></td><td class=\"r\">{LoadSheetFormat.Qty(t.Quantity)}</td>");
        if (showAmounts) sb.Append($"<td class=\"r\">{LoadSheetFormat.Amt(t.Amount)}</td><td></td>");
        sb.Append("<td></td></tr></tfoot></table>");

        // item × drop matrix — only for small loads
        if (sheet.Bills.Count > 1 && sheet.Bills.Count <= matrixMaxDrops && sheet.Items.Count > 0)
        {
            // The matrix is printed only when there are at least two bills, no more than
            // matrixMaxDrops bills and at least one item. With the default of 10, a sheet of 11
            // bills prints no matrix.
            sb.Append("<h2>Item × drop</h2><table class=\"grid\"><thead><tr><th>Item</th>");
            // Each column header shows only the drop sequence, with the party name in the title
            // attribute.
            foreach (var b in sheet.Bills) sb.Append("<th class=\"c\" title=\"").Append(E(b.PartyName)).Append("\">").Append(b.Sequence).Append("</th>");
            sb.Append("<th class=\"r\">Total</th></tr></thead><tbody>");
            foreach (var it in sheet.Items)
            {
                sb.Append("<tr><td>").Append(E(it.ItemName)).Append("</td>");
                foreach (var b in sheet.Bills)
                {
                    // The first drop detail whose sequence equals this bill's is used. When the
                    // item has no such detail, the cell is blank.
                    var dd = it.DropDetails.FirstOrDefault(x => x.Sequence == b.Sequence);
                    sb.Append("<td class=\"c\">").Append(dd is null ? "" : LoadSheetFormat.Qty(dd.Quantity)).Append("</td>");
                }
                // The row total is the item's stored quantity, not a sum of the cells printed in
                // this row.
                sb.Append("<td class=\"r b\">").Append(LoadSheetFormat.Qty(it.Quantity)).Append("</td></tr>");
            }
            sb.Append("</tbody></table><div class=\"legend\">");
            // The legend maps each sequence number to its party, because the column headers carry
            // numbers only.
            foreach (var b in sheet.Bills) sb.Append("<span><b>").Append(b.Sequence).Append("</b> ").Append(E(b.PartyName)).Append("</span>");
            sb.Append("</div>");
        }

        // The remarks line appears only when the remarks are not blank.
        if (!string.IsNullOrWhiteSpace(sheet.Remarks))
            sb.Append("<div style=\"margin-top:8px\"><b>Remarks:</b> ").Append(E(sheet.Remarks)).Append("</div>");

        sb.Append("<div class=\"signs\"><div>Prepared by</div><div>Checked by</div><div>Loaded by</div><div>Driver</div></div>");
        // The 300 ms delay after onload gives the page time to lay out before the print dialog
        // opens.
        sb.Append("<script>window.onload=function(){setTimeout(function(){window.print();},300);};</script></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Dates use the dd-MMM-yy pattern with invariant culture, so month abbreviations do not depend
    /// on the machine's locale.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("dd-MMM-yy", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Indian grouping from en-IN with two to three decimals, for example 1234567.5 prints as
    /// "12,34,567.50".
    /// </summary>
    private static string Q(decimal d) => d.ToString("#,##0.00#", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// 80mm receipt-style "Sales Invoice List": header block, every bill of the
    /// load sheet (duplicate invoice numbers preserved in their own dispatch
    /// order), then an item-wise summary.
    /// </summary>
    public static string BuildInvoiceListHtml(LoadSheetData sheet, string companyName, string userName, DateTime? runtime = null)
    {
        // Callers can pass runtime to fix the timestamp. Otherwise it is the local clock at build
        // time, printed in both footers.
        var rt = runtime ?? DateTime.Now;
        // A blank company name becomes empty, which suppresses both company headings and the "for
        // …" line.
        var co = string.IsNullOrWhiteSpace(companyName) ? "" : companyName.Trim();
        var bills = sheet.Bills;
        var items = sheet.Items;
        // The period runs from the earliest to the latest voucher date. With no bills, both ends
        // fall back to the sheet date.
        var invFrom = bills.Count > 0 ? bills.Min(b => b.VoucherDate) : sheet.SheetDate;
        var invTo = bills.Count > 0 ? bills.Max(b => b.VoucherDate) : sheet.SheetDate;
        // Page 1 totals bill amounts and page 2 totals item amounts with tax. These are two
        // separate sums and are not compared.
        var totInv = bills.Sum(b => b.Amount);
        var totAmt = items.Sum(i => i.AmountWithTax);

        // This local function captures rt and userName so both pages print the same footer. A
        // blank user prints "-".
        string Footer() =>
            "<div class=\"foot\">" +
            $"<div>Runtime: {E(rt.ToString("dd-MMM-yy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture))}</div>" +
            $"<div>UserID: {E(string.IsNullOrWhiteSpace(userName) ? "-" : userName.Trim())}</div>" +
            "</div>";

        var sb = new StringBuilder();
        // The page is 80mm wide with automatic height, and content is 74mm wide. The .brk class
        // forces page 2 onto a new page.
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Sales Invoice List ").Append(E(sheet.Number)).Append("</title><style>")
          .Append("@page{size:80mm auto;margin:3mm}*{box-sizing:border-box}body{font-family:'Courier New',Consolas,monospace;color:#000;font-size:11.5px;margin:0}")
          .Append(".page{width:74mm;margin:0 auto}.co{font-size:16px;font-weight:700;letter-spacing:2px}.ttl{font-size:15px;font-weight:700;text-decoration:underline;letter-spacing:1px;margin:2px 0 4px}")
          .Append(".meta div{line-height:1.35}.rule{border-top:2px dashed #000;margin:4px 0}.rule1{border-top:1px dashed #000;margin:3px 0}")
          .Append("table{width:100%;border-collapse:collapse}th{font-weight:400;text-align:left;padding:2px 0}td{padding:1.5px 0;vertical-align:top}")
          .Append(".r{text-align:right;white-space:nowrap;padding-left:8px}.no{white-space:nowrap;padding-right:5px}.b{font-weight:700}.tot td{font-weight:700;padding-top:3px}")
          .Append(".nums{word-break:break-word;line-height:1.35;margin:3px 0}.foot{font-size:10px;margin-top:8px}.for{text-align:right;font-weight:700;margin-top:6px}")
          .Append(".sign{margin-top:28px;text-align:right;border-top:1px dashed #000;padding-top:2px;display:inline-block;float:right}.clear{clear:both}")
          .Append(".brk{page-break-before:always}tr{page-break-inside:avoid}</style></head><body>");

        // ── page 1: Sales Invoice List ──
        sb.Append("<div class=\"page\">");
        if (co.Length > 0) sb.Append("<div class=\"co\">").Append(E(co.ToUpperInvariant())).Append("</div>");
        sb.Append("<div class=\"ttl\">Sales Invoice List</div>")
          .Append("<div class=\"meta\">")
          .Append($"<div class=\"b\">Period: From {E(D(invFrom))} Upto {E(D(invTo))}</div>")
          .Append($"<div>Referrer: {E(string.IsNullOrWhiteSpace(sheet.SalesmanName) ? "-" : sheet.SalesmanName!.ToUpperInvariant())}</div>");
        // Only non-blank context parts are collected and joined with a middle dot. The whole line
        // is skipped when all of them are blank.
        var ctx = new List<string>();
        if (!string.IsNullOrWhiteSpace(sheet.Number)) ctx.Add("Load sheet " + sheet.Number);
        if (!string.IsNullOrWhiteSpace(sheet.RouteName)) ctx.Add("Route " + sheet.RouteName);
        if (!string.IsNullOrWhiteSpace(sheet.VehicleNumber)) ctx.Add("Vehicle " + sheet.VehicleNumber);
        if (!string.IsNullOrWhiteSpace(sheet.DriverName)) ctx.Add("Driver " + sheet.DriverName);
        if (ctx.Count > 0) sb.Append("<div>").Append(E(string.Join(" · ", ctx))).Append("</div>");
        // From and To are the first and last bills in list order, not the lowest and highest
        // numbers. They print "-" when there are no bills.
        sb.Append($"<div>From Invoice#: {E(bills.FirstOrDefault()?.VoucherNumber ?? "-")}</div>")
          .Append($"<div>To Invoice#: {E(bills.LastOrDefault()?.VoucherNumber ?? "-")}</div></div>");

        sb.Append("<div class=\"rule\"></div><table><thead><tr><th class=\"no\">Inv#</th><th>Party</th><th class=\"r\">Inv Amt</th></tr></thead>")
          .Append("<tbody><tr><td colspan=\"3\"><div class=\"rule1\"></div></td></tr>");
        // There is one row per bill in list order, so a repeated invoice number prints once for
        // each bill that carries it.
        foreach (var b in bills)
            sb.Append("<tr><td class=\"no\">").Append(E(b.VoucherNumber)).Append("</td><td>").Append(E(b.PartyName.ToUpperInvariant()))
              .Append("</td><td class=\"r\">").Append(LoadSheetFormat.Amt(b.Amount)).Append("</td></tr>");
        if (bills.Count == 0) sb.Append("<tr><td colspan=\"3\">No invoices</td></tr>");
        // The total row shows the bill count and pluralises "Invoice" for any count other than 1.
        sb.Append("<tr><td colspan=\"3\"><div class=\"rule1\"></div></td></tr>")
          .Append($"<tr class=\"tot\"><td class=\"no\">{bills.Count}</td><td>Invoice{(bills.Count == 1 ? "" : "s")}</td><td class=\"r\">{LoadSheetFormat.Amt(totInv)}</td></tr>")
          .Append("</tbody></table><div class=\"rule\"></div>")
          .Append(Footer());
        // .sign floats right, and the .clear div after it keeps the page container around the
        // float.
        if (co.Length > 0) sb.Append("<div class=\"for\">for ").Append(E(co.ToUpperInvariant())).Append("</div>");
        sb.Append("<div class=\"sign\">Authorised Signatory</div><div class=\"clear\"></div></div>");

        // ── page 2: item-wise summary of the very same dispatch ──
        sb.Append("<div class=\"page brk\">");
        if (co.Length > 0) sb.Append("<div class=\"co\">").Append(E(co.ToUpperInvariant())).Append("</div>");
        // Invoice numbers are comma-joined in the same order as page 1, duplicates included.
        sb.Append("<div class=\"nums\">InvoiceNumbers: ").Append(E(string.Join(", ", bills.Select(b => b.VoucherNumber)))).Append("</div>")
          .Append("<div class=\"rule\"></div><table><thead><tr><th>ItemName</th><th class=\"r\">TotalQty</th><th class=\"r\">AmountAT</th></tr></thead>")
          .Append("<tbody><tr><td colspan=\"3\"><div class=\"rule1\"></div></td></tr>");
        // Quantities use Q, with en-IN grouping and up to three decimals, while amounts use
        // LoadSheetFormat.Amt.
        foreach (var it in items)
            sb.Append("<tr><td>").Append(E(it.ItemName.ToUpperInvariant())).Append("</td><td class=\"r\">").Append(Q(it.Quantity))
              .Append("</td><td class=\"r\">").Append(LoadSheetFormat.Amt(it.AmountWithTax)).Append("</td></tr>");
        if (items.Count == 0) sb.Append("<tr><td colspan=\"3\">No items</td></tr>");
        // The total quantity here is summed from the items directly, unlike the A4 sheet, which
        // reads sheet.Totals.
        sb.Append("<tr><td colspan=\"3\"><div class=\"rule1\"></div></td></tr>")
          .Append($"<tr class=\"tot\"><td>{items.Count} item{(items.Count == 1 ? "" : "s")}</td><td class=\"r\">{Q(items.Sum(i => i.Quantity))}</td><td class=\"r\">{LoadSheetFormat.Amt(totAmt)}</td></tr>")
          .Append("</tbody></table><div class=\"rule\"></div>")
          .Append(Footer())
          .Append("</div>");

        sb.Append("<script>window.onload=function(){setTimeout(function(){window.print();},300);};</script></body></html>");
        return sb.ToString();
    }

    /// <summary>Saves the 80mm invoice-list HTML and opens it; returns the path.</summary>
    public static Task<string> SaveAndOpenInvoiceListAsync(LoadSheetData sheet, string companyName, string userName)
        => SaveAndOpenCoreAsync(sheet, "-invoice-list", BuildInvoiceListHtml(sheet, companyName, userName));

    /// <summary>Saves the load sheet HTML into Documents\ElraTro Exports and opens it; returns the path.</summary>
    public static Task<string> SaveAndOpenAsync(LoadSheetData sheet, string companyName, bool hideAmounts)
        => SaveAndOpenCoreAsync(sheet, hideAmounts ? "-loading" : "", BuildHtml(sheet, companyName, hideAmounts));

    /// <summary>
    /// Both public entry points end here. The HTML is already built, so this method only chooses a
    /// path, writes and launches.
    /// </summary>
    private static async Task<string> SaveAndOpenCoreAsync(LoadSheetData sheet, string suffix, string html)
    {
        // CreateDirectory does nothing when the folder already exists, so this is safe to call on
        // every save.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElraTro Exports");
        Directory.CreateDirectory(dir);
        // Each invalid file-name character is replaced with an underscore. A null number falls
        // back to "LoadSheet-preview".
        var safe = string.Concat((sheet.Number ?? "LoadSheet-preview").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // The suffix separates the full sheet (""), the amount-free "-loading" copy and the
        // "-invoice-list". The HHmmss stamp makes "LS/12" with hidden amounts saved at 14:30:05
        // become "LS_12-loading_143005.html". A second save of the same kind within that second
        // targets the same file.
        var file = Path.Combine(dir, $"{safe}{suffix}_{DateTime.Now:HHmmss}.html");
        // UTF8Encoding(true) writes a byte-order mark ahead of the HTML, which also declares utf-8
        // in its meta tag, covering symbols such as ₹, ☎ and ⚠.
        await File.WriteAllTextAsync(file, html, new UTF8Encoding(true));
        // UseShellExecute hands the .html path to the default handler. Any launch failure is
        // swallowed, so the file still exists and its path is returned.
        try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); } catch { /* browser not available */ }
        return file;
    }
}
