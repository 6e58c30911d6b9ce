/*
 * Builds a complete, self-printing HTML page for a quotation from a company record and the
 * quotation view model's current state. Build appends sections in a fixed order: styles, the
 * company and document header, the customer block, an optional subject and greeting, an item table
 * with totals, optional terms and bank details, a signature block and a print script. Every piece
 * of user text passes through E or Multi before it is inserted.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Ledgers.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Client-side rendering of a quotation (print copy / PDF), built purely from loaded state.
/// </summary>
internal static class QuotationDocumentHtml
{
    /// <summary>
    /// Encodes text for HTML and turns null into an empty string, so every Append receives real
    /// text.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>
    /// Encodes first and converts line breaks afterwards, so the inserted br tags are not escaped;
    /// in a "\r\n" pair the "\r" stays in the output.
    /// </summary>
    private static string Multi(string? s) => E(s).Replace("\n", "<br/>");

    public static string Build(CompanyDto c, QuotationsViewModel q)
    {
        // Rate and Amount columns are hidden only for the "SubtotalOnly" code; any other code, or
        // a null PrintMode, shows them.
        var prices = q.PrintMode?.Code != "SubtotalOnly";
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset='utf-8'><title>")
          .Append(E($"{q.DocumentTitle} {q.DocumentNumber}"))
          .Append("</title><style>")
          .Append("body{font-family:Segoe UI,Arial,sans-serif;margin:28px;color:#0f172a;font-size:13px}")
          .Append("h1{margin:0;font-size:22px}.muted{color:#475569}")
          .Append("table{width:100%;border-collapse:collapse;margin-top:14px}")
          .Append("th,td{border:1px solid #cbd5e1;padding:6px 8px}th{background:#f1f5f9;text-align:left}")
          .Append(".r{text-align:right}.tot td{font-weight:600}.hdr{display:flex;justify-content:space-between;align-items:flex-start;border-bottom:2px solid #1e40af;padding-bottom:10px}")
          .Append("@media print{body{margin:10mm}}</style></head><body>");

        // Name is used only when MailingName is null, so an empty MailingName prints an empty
        // heading.
        sb.Append("<div class='hdr'><div><h1>").Append(E(c.MailingName ?? c.Name)).Append("</h1>")
          .Append("<div class='muted'>").Append(Multi(c.Address))
          .Append(string.IsNullOrWhiteSpace(c.Gstin) ? "" : "<br/>GSTIN: " + E(c.Gstin))
          .Append(string.IsNullOrWhiteSpace(c.PhoneNumber) ? "" : "<br/>Phone: " + E(c.PhoneNumber))
          .Append("</div></div><div style='text-align:right'><h1 style='color:#1e40af'>")
          .Append(E(q.DocumentTitle.ToUpperInvariant())).Append("</h1>")
          .Append("<div>No: <b>").Append(E(q.DocumentNumber)).Append("</b></div>")
          .Append("<div>Date: ").Append(q.QuoteDate?.ToString("dd-MMM-yyyy")).Append("</div>")
          .Append(q.ValidUntil is { } v ? $"<div>Valid until: {v:dd-MMM-yyyy}</div>" : "")
          .Append("</div></div>");

        var cust = q.Customer;
        sb.Append("<p><b>To:</b> ").Append(E(cust?.Name))
          .Append("<br/><span class='muted'>").Append(Multi(cust?.Address))
          .Append(string.IsNullOrWhiteSpace(cust?.Gstin) ? "" : "<br/>GSTIN: " + E(cust!.Gstin))
          .Append("</span></p>");

        if (!string.IsNullOrWhiteSpace(q.Subject)) sb.Append("<p><b>Subject:</b> ").Append(E(q.Subject)).Append("</p>");
        if (!string.IsNullOrWhiteSpace(q.Greeting)) sb.Append("<p>").Append(Multi(q.Greeting)).Append("</p>");

        // table header
        sb.Append("<table><tr><th>#</th><th>Item</th><th>HSN</th><th class='r'>Qty</th>")
          .Append(prices ? "<th class='r'>Rate</th><th class='r'>Amount</th>" : "")
          .Append("<th class='r'>GST %</th></tr>");

        int n = 0;
        // Rows with zero or negative quantity are skipped, and n counts only the printed rows, so
        // the numbering has no gaps.
        foreach (var l in q.Lines.Where(l => l.Quantity > 0))
        {
            sb.Append("<tr><td>").Append(++n).Append("</td><td>").Append(E(l.ItemName))
              .Append("</td><td>").Append(E(l.HsnCode)).Append("</td><td class='r'>")
              .Append(l.Quantity.ToString("0.###")).Append(' ').Append(E(l.UnitSymbol)).Append("</td>");
            if (prices)
                sb.Append("<td class='r'>").Append(l.Rate.ToString("N2")).Append("</td><td class='r'>")
                  .Append(l.Amount.ToString("N2")).Append("</td>");
            // A null GST rate leaves this cell empty.
            sb.Append("<td class='r'>").Append(l.GstRatePercent?.ToString("0.##")).Append("</td></tr>");
        }

        // The label spans every column except the last one, so each total sits under GST %. With
        // prices there are 7 columns (6 + 1); without prices there are 5 (4 + 1).
        var span = prices ? 6 : 4;
        sb.Append($"<tr class='tot'><td colspan='{span}' class='r'>Sub Total</td><td class='r'>{q.TotalAmount:N2}</td></tr>");
        sb.Append($"<tr class='tot'><td colspan='{span}' class='r'>GST</td><td class='r'>{q.GstAmount:N2}</td></tr>");
        sb.Append($"<tr class='tot'><td colspan='{span}' class='r'>Total (rounded)</td><td class='r'>₹ {q.NetAmount:N2}</td></tr></table>");

        if (!string.IsNullOrWhiteSpace(q.Terms)) sb.Append("<h3>Terms &amp; Conditions</h3><p>").Append(Multi(q.Terms)).Append("</p>");
        if (!string.IsNullOrWhiteSpace(q.BankDetails)) sb.Append("<h3>Bank Details</h3><p>").Append(Multi(q.BankDetails)).Append("</p>");

        sb.Append("<p style='margin-top:40px;text-align:right'>For <b>").Append(E(c.Name))
          .Append("</b><br/><br/><br/>Authorised Signatory</p>");
        // Opens the print dialog 300 ms after the page loads.
        sb.Append("<script>window.onload=function(){setTimeout(function(){window.print();},300);}</script></body></html>");
        return sb.ToString();
    }
}
