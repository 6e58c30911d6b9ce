/*
 * Turns one print document into the output each printer type needs. Sheet printers get a complete
 * HTML page in one of three layouts, picked by Html: a general bill with an items or ledger table,
 * a statutory tax invoice, or an accounting voucher. Receipt printers get column-wrapped text,
 * either as plain text or as ESC/POS bytes. TextSections splits the receipt at the UPI QR, so
 * Bytes can insert a raster image, TextPreviewHtml an SVG, and Text a placeholder line. The HTML
 * tax invoice carries PaginateScript, which re-lays the bill into page-sized sheets in the browser
 * once the page loads. Shared helpers format money with the en-IN culture, wrap and pad text
 * columns, spell amounts in words, and build GST summaries by HSN code or by rate.
 */
using System.Net;
using System.Text;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>Renders a <see cref="PrintDocument"/> to the hard-copy targets the desktop supports.</summary>
/// <remarks>
/// Sheet printers get a self-contained HTML page: a statutory tax invoice, a financial voucher, or a plain
/// document with an items or ledger table. Receipt rolls get plain text, and ESC/POS bytes with the UPI QR
/// as a raster image, paper cut and cash-drawer pulse.
/// </remarks>
public static class DocumentRenderer
{
    /// <summary>
    /// The Indian culture groups digits in lakhs and crores, so M(1234567.5) prints "12,34,567.50".
    /// The formatting helpers and title-casing below all use it; dates use the invariant culture
    /// instead.
    /// </summary>
    private static readonly System.Globalization.CultureInfo In = System.Globalization.CultureInfo.GetCultureInfo("en-IN");

    /// <summary>Splits every tax invoice marked <c>data-paginate</c> into printed sheets, repeating the head, numbering the pages and adding continuation rows.</summary>
    public static readonly string PaginateScript = "<script>(function(){\r\nfunction px(mm){return mm*96/25.4;}\r\nfunction H(el){return el?el.getBoundingClientRect().height:0;}\r\nfunction paginate(doc){\r\n var head=doc.querySelector('.ph'),table=doc.querySelector('table.items'),foot=doc.querySelector('.pf');\r\n if(!head||!table||!foot||!table.tHead||!table.tBodies.length)return;\r\n var pageH=px(parseFloat(doc.getAttribute('data-page-h')))-4,pageW=parseFloat(doc.getAttribute('data-page-w'));\r\n doc.style.width=pageW+'mm';doc.style.padding='0';doc.style.minHeight='0';\r\n var rows=Array.prototype.slice.call(table.tBodies[0].rows),cols=table.tHead.rows[0].cells.length;\r\n var items=rows.filter(function(r){return r.classList.contains('it');});\r\n var fill=rows.filter(function(r){return r.classList.contains('fill');})[0];\r\n var tail=rows.filter(function(r){return !r.classList.contains('it')&&r!==fill;});\r\n var tb0=table.tBodies[0],probe=document.createElement('tr');probe.className='cont';var ptd=document.createElement('td');ptd.colSpan=cols;ptd.textContent='continued on page 2 ...';probe.appendChild(ptd);tb0.appendChild(probe);\r\n var contH=H(probe);tb0.removeChild(probe);\r\n var fillH=0;if(fill){var fc=Array.prototype.slice.call(fill.cells);fc.forEach(function(c){c.style.height='8px';});fillH=H(fill);fc.forEach(function(c){c.style.height='';});}\r\n var hH=H(head),thH=H(table.tHead),fH=H(foot),tailH=0;\r\n tail.forEach(function(r){tailH+=H(r);});\r\n var base=hH+thH+fillH+6;\r\n if(base+contH+40>pageH){doc.style.width='';doc.style.padding='';doc.style.minHeight='';return;}\r\n var pages=[],cur=[],used=base;\r\n items.forEach(function(r){var h=H(r);if(cur.length&&used+h+contH>pageH){pages.push(cur);cur=[];used=base;}cur.push(r);used+=h;});\r\n if(used+tailH+fH>pageH){\r\n  // the totals and footer do not fit under the last items: the last item lines carry over to a final page with them\r\n  var moved=cur.length?[cur.pop()]:[];\r\n  if(cur.length)pages.push(cur);cur=moved;}\r\n pages.push(cur);\r\n var n=pages.length,frag=document.createDocumentFragment();\r\n pages.forEach(function(rs,i){\r\n  var last=i===n-1,sheet=doc.cloneNode(false);\r\n  sheet.removeAttribute('data-paginate');sheet.style.width='';sheet.style.padding='';sheet.style.minHeight='';\r\n  sheet.className='doc sheet'+(last?' last':'');\r\n  var h=head.cloneNode(true),no=h.querySelector('.pgno');if(no&&n>1)no.textContent='Page '+(i+1)+' of '+n;sheet.appendChild(h);\r\n  var t=table.cloneNode(false);t.appendChild(table.tHead.cloneNode(true));var tb=document.createElement('tbody');t.appendChild(tb);\r\n  rs.forEach(function(r){tb.appendChild(r);});\r\n  if(last){tail.forEach(function(r){if(!r.classList.contains('tot'))tb.appendChild(r);});}\r\n  var f=fill?fill.cloneNode(true):null;if(f){f.style.height='';tb.appendChild(f);}\r\n  if(last){tail.forEach(function(r){if(r.classList.contains('tot'))tb.appendChild(r);});}\r\n  else{var c=document.createElement('tr');c.className='cont';var td=document.createElement('td');td.colSpan=cols;td.textContent='continued on page '+(i+2)+' ...';c.appendChild(td);tb.appendChild(c);}\r\n  sheet.appendChild(t);if(last)sheet.appendChild(foot);\r\n  frag.appendChild(sheet);\r\n  sheet.__fill=f;\r\n });\r\n doc.parentNode.replaceChild(frag,doc);\r\n}\r\nfunction stretch(sheet){\r\n var f=sheet.__fill;if(!f)return;var pageH=px(parseFloat(sheet.getAttribute('data-page-h')))-4;\r\n var w=parseFloat(sheet.getAttribute('data-page-w'));sheet.style.width=w+'mm';sheet.style.padding='0';sheet.style.minHeight='0';\r\n var cs=Array.prototype.slice.call(f.cells);cs.forEach(function(c){c.style.height='0px';});var free=pageH-H(sheet)-2;cs.forEach(function(c){c.style.height=Math.max(8,free)+'px';});\r\n sheet.style.width='';sheet.style.padding='';sheet.style.minHeight='';\r\n}\r\nwindow.addEventListener('load',function(){\r\n Array.prototype.slice.call(document.querySelectorAll('.doc[data-paginate]')).forEach(paginate);\r\n Array.prototype.slice.call(document.querySelectorAll('.doc.sheet')).forEach(stretch);\r\n});\r\n})();</script>".Replace("\r\n", "\n");

    /// <summary>
    /// Money always shows two decimals with grouping: 1234.5 gives "1,234.50". A negative value
    /// keeps its minus sign, which the round-off and discount lines rely on.
    /// </summary>
    private static string M(decimal v) => v.ToString("#,##0.00", In);
    /// <summary>
    /// Quantities show up to three decimals with trailing zeros dropped: 2.500 gives "2.5", 3 gives
    /// "3", 0.1255 gives "0.126".
    /// </summary>
    private static string Q(decimal v) => v.ToString("#,##0.###", In);
    /// <summary>
    /// Every piece of document or profile text passes through here before it goes into markup. Null
    /// becomes an empty string, so callers need not check optional fields first.
    /// </summary>
    private static string H(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>Full printable HTML document on the profile's paper; vouchers and tax-design invoices take their own layouts.</summary>
    public static string Html(PrintDocument d, PrintProfile p, bool autoPrint)
    {
        // A voucher takes precedence over the profile's invoice design, so an accounting voucher
        // never falls into the invoice layouts.
        if (d.Voucher is { } voucher)
        {
            return VoucherHtml(d, voucher, p, autoPrint);
        }
        // A tax-design document with item lines takes the statutory invoice layout.
        if (p.Design == InvoiceDesign.TaxInvoice && d.Items.Count > 0)
        {
            // The statutory layout needs item lines. A tax-design document that only has ledger
            // rows drops through to the general layout and its Particulars/Debit/Credit table.
            return TaxInvoiceHtml(d, p, autoPrint);
        }
        // A5 only shrinks font and QR sizes here. The paper size and margins come from the profile
        // through AppendPaperCss.
        bool a5 = p.Layout == PrintLayout.A5;
        var sb = new StringBuilder();
        // The browser window and print-job title is the document title plus its number, encoded
        // like all other text.
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(H(d.Title + " " + d.Number)).Append("</title><style>");
        AppendPaperCss(sb, p);
        sb.Append("body{font-family:'Segoe UI',Arial,sans-serif;font-size:").Append(a5 ? "10px" : "12px").Append(";color:#111}");
        sb.Append("h1{font-size:").Append(a5 ? "15px" : "19px").Append(";margin:0}.t{text-align:center;font-weight:700;font-size:").Append(a5 ? "12px" : "14px").Append(";letter-spacing:1px;margin:6px 0;border:1px solid #333;padding:3px}");
        sb.Append("table{width:100%;border-collapse:collapse}td,th{border:1px solid #444;padding:3px 5px;vertical-align:top}th{background:#eef3f8;font-weight:600}");
        sb.Append(".r{text-align:right}.c{text-align:center}.muted{color:#555}.noborder td{border:none;padding:1px 0}.tot td{font-weight:700}.hdr td{border:1px solid #444}");
        sb.Append(".sig{height:48px}</style></head><body>");
        // The on-screen print button appears only when the page will not print itself. It carries
        // the noprint class, which the paper CSS hides when printing.
        if (!autoPrint) sb.Append("<button class=\"noprint\" onclick=\"window.print()\">Print (Ctrl+P)</button>");
        sb.Append("<div class=\"doc\">");
        // The header block sits in the page table's head, so the browser repeats it on every printed page.
        sb.Append("<table class=\"pg\"><thead><tr><td>");
        sb.Append("<table class=\"hdr\"><tr><td style=\"width:60%\">");
        if (p.ShowLogo && !string.IsNullOrWhiteSpace(d.Company.LogoPath) && File.Exists(d.Company.LogoPath))
            sb.Append("<img src=\"").Append(H(new Uri(d.Company.LogoPath).AbsoluteUri)).Append("\" style=\"max-height:52px;float:right\">");
        sb.Append("<h1>").Append(H(d.Company.Name)).Append("</h1>");
        foreach (var l in d.Company.AddressLines.Where(l => !string.IsNullOrWhiteSpace(l)))
            sb.Append("<div>").Append(H(l)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(d.Company.Gstin))
            sb.Append("<div><b>GSTIN:</b> ").Append(H(d.Company.Gstin)).Append(d.Company.State is null ? "" : "  <b>State:</b> " + H(d.Company.State)).Append("</div>");
        // Phone gets a "Ph: " prefix and email goes in bare. Blank entries are dropped and the
        // rest are joined by two spaces, so with no phone and no email the muted line is left out
        // entirely.
        var contact = string.Join("  ", new[] { d.Company.Phone is { Length: > 0 } ph ? "Ph: " + ph : null, d.Company.Email }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (contact.Length > 0) sb.Append("<div class=\"muted\">").Append(H(contact)).Append("</div>");
        sb.Append("</td><td><table class=\"noborder\">");
        sb.Append("<tr><td>No.</td><td><b>").Append(H(d.Number)).Append("</b></td></tr>");
        // The invariant culture keeps month abbreviations in English whatever the machine's
        // culture, for example "05-Mar-2024" style output.
        sb.Append("<tr><td>Date</td><td><b>").Append(d.Date.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture)).Append("</b></td></tr>");
        if (!string.IsNullOrWhiteSpace(d.Reference)) sb.Append("<tr><td>Ref.</td><td>").Append(H(d.Reference)).Append("</td></tr>");
        if (!string.IsNullOrWhiteSpace(d.Irn)) sb.Append("<tr><td>IRN</td><td style=\"word-break:break-all;font-size:9px\">").Append(H(d.Irn)).Append("</td></tr>");
        sb.Append("</table></td></tr></table>");
        // A non-blank profile title overrides the document's own title for the printed banner
        // only; the browser title above still uses the document title.
        var printTitle = string.IsNullOrWhiteSpace(p.Title) ? d.Title : p.Title;
        sb.Append("<div class=\"t\">").Append(H(printTitle)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(p.HeaderNote)) sb.Append("<div class=\"c muted\">").Append(H(p.HeaderNote)).Append("</div>");
        // The Bill to / Ship to block is drawn only when there is a party. Without a ShipTo, the
        // party is repeated in both columns.
        if (d.Party is not null)
        {
            sb.Append("<table><tr><td style=\"width:50%\"><div class=\"muted\">Bill to</div>");
            AppendParty(sb, d.Party);
            if (p.ShowPartyBalance && !string.IsNullOrWhiteSpace(d.PartyBalance))
                sb.Append("<div class=\"muted\">").Append(H(d.PartyBalance)).Append("</div>");
            sb.Append("</td><td><div class=\"muted\">Ship to</div>");
            AppendParty(sb, d.ShipTo ?? d.Party);
            sb.Append("</td></tr></table>");
        }
        // The header ends here. Everything after sits in the single body cell of the page table,
        // so only the header repeats when the bill runs to a second printed page.
        sb.Append("</td></tr></thead><tbody><tr><td>");
        // Item lines win over ledger rows. A document with both prints only the items table, and
        // its totals come from the document, not from the ledgers.
        if (d.Items.Count > 0)
        {
            sb.Append("<table style=\"margin-top:6px\"><thead><tr><th class=\"c\">#</th><th>Description</th>");
            if (p.ShowHsn) sb.Append("<th>HSN/SAC</th>");
            sb.Append("<th class=\"r\">Qty</th><th class=\"r\">Rate</th>");
            if (p.ShowTaxColumns) sb.Append("<th class=\"r\">GST %</th>");
            sb.Append("<th class=\"r\">Amount</th></tr></thead><tbody>");
            // The running counter gives the serial number in the # column, starting at 1.
            int n = 0;
            foreach (var it in d.Items)
            {
                sb.Append("<tr><td class=\"c\">").Append(++n).Append("</td><td>").Append(H(it.Name));
                if (p.ShowItemDescription && !string.IsNullOrWhiteSpace(it.Note))
                    sb.Append("<div class=\"muted\" style=\"font-style:italic;white-space:pre-line\">").Append(H(it.Note)).Append("</div>");
                sb.Append("</td>");
                if (p.ShowHsn) sb.Append("<td>").Append(H(it.Hsn)).Append("</td>");
                sb.Append("<td class=\"r\">").Append(Q(it.Quantity)).Append(' ').Append(H(it.Unit)).Append("</td><td class=\"r\">").Append(M(it.Rate)).Append("</td>");
                // A null GST percent leaves an empty cell rather than "0", so untaxed lines read
                // as blank.
                if (p.ShowTaxColumns) sb.Append("<td class=\"r\">").Append(it.GstPercent?.ToString("0.##", In) ?? "").Append("</td>");
                sb.Append("<td class=\"r\">").Append(M(it.Amount)).Append("</td></tr>");
            }
            // The totals' labels span every column except Amount: #, Description, Qty and Rate
            // make four, plus one each for HSN and GST %. With both shown the span is 6 and the
            // table has 7 columns.
            int span = 4 + (p.ShowHsn ? 1 : 0) + (p.ShowTaxColumns ? 1 : 0);
            sb.Append("<tr><td colspan=\"").Append(span).Append("\" class=\"r\">Taxable value</td><td class=\"r\">").Append(M(d.Taxable)).Append("</td></tr>");
            // Each tax pair is printed as given by the document, in its order, with its own label;
            // nothing is recomputed here.
            foreach (var (label, amt) in d.Taxes)
                sb.Append("<tr><td colspan=\"").Append(span).Append("\" class=\"r\">").Append(H(label)).Append("</td><td class=\"r\">").Append(M(amt)).Append("</td></tr>");
            // The round-off row is shown only when it is non-zero. Its sign comes through M, so a
            // downward round-off prints as "-0.40".
            if (d.RoundOff != 0) sb.Append("<tr><td colspan=\"").Append(span).Append("\" class=\"r\">Round off</td><td class=\"r\">").Append(M(d.RoundOff)).Append("</td></tr>");
            sb.Append("<tr class=\"tot\"><td colspan=\"").Append(span).Append("\" class=\"r\">Total</td><td class=\"r\">").Append(M(d.Total)).Append("</td></tr></tbody></table>");
        }
        else
        {
            // The ledger form has no totals from the document. The debit and credit totals below
            // are summed from the rows themselves.
            sb.Append("<table style=\"margin-top:6px\"><thead><tr><th>Particulars</th><th class=\"r\">Debit</th><th class=\"r\">Credit</th></tr></thead><tbody>");
            foreach (var l in d.Ledgers)
            {
                sb.Append("<tr><td>").Append(H(l.Particular));
                if (!string.IsNullOrWhiteSpace(l.Note))
                    sb.Append("<div class=\"muted\">").Append(H(l.Note)).Append("</div>");
                // A zero amount leaves its cell blank, so each ledger row shows only the side it
                // posts to.
                sb.Append("</td><td class=\"r\">").Append(l.Debit != 0 ? M(l.Debit) : "").Append("</td><td class=\"r\">").Append(l.Credit != 0 ? M(l.Credit) : "").Append("</td></tr>");
            }
            sb.Append("<tr class=\"tot\"><td class=\"r\">Total</td><td class=\"r\">").Append(M(d.Ledgers.Sum(l => l.Debit))).Append("</td><td class=\"r\">").Append(M(d.Ledgers.Sum(l => l.Credit))).Append("</td></tr></tbody></table>");
        }
        sb.Append("<p><b>Amount in words:</b> ").Append(H(d.AmountInWords)).Append("</p>");
        if (!string.IsNullOrWhiteSpace(d.Narration)) sb.Append("<p><b>Narration:</b> ").Append(H(d.Narration)).Append("</p>");
        // The keep class stops the browser from splitting the bank, terms and signature block
        // across two pages.
        sb.Append("<table class=\"keep\"><tr><td style=\"width:60%\">");
        if (p.ShowBankDetails && !string.IsNullOrWhiteSpace(d.Company.BankAccount))
            sb.Append("<div><b>Bank:</b> ").Append(H(d.Company.BankName)).Append("  <b>A/c:</b> ").Append(H(d.Company.BankAccount)).Append("  <b>IFSC:</b> ").Append(H(d.Company.BankIfsc)).Append(d.Company.BankBranch is { Length: > 0 } branch ? "  <b>Branch:</b> " + H(branch) : "").Append("</div>");
        if (p.ShowUpi && !string.IsNullOrWhiteSpace(d.Company.UpiId))
            sb.Append("<div><b>UPI:</b> ").Append(H(d.Company.UpiId)).Append("</div>");
        // The UPI QR is drawn beside the bank details at 24 mm on A5 and 30 mm otherwise, and only
        // when AppendUpiQr can build one.
        AppendUpiQr(sb, d, p, a5 ? "24mm" : "30mm");
        if (!string.IsNullOrWhiteSpace(p.Terms)) sb.Append("<div class=\"muted\" style=\"margin-top:4px\"><b>Terms:</b> ").Append(H(p.Terms)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(d.Declaration)) sb.Append("<div style=\"margin-top:4px\"><b>Declaration:</b> ").Append(H(d.Declaration)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(d.Jurisdiction)) sb.Append("<div class=\"muted\">Subject to ").Append(H(d.Jurisdiction)).Append(" jurisdiction.</div>");
        sb.Append("</td><td class=\"c\">");
        if (p.ShowSignature) sb.Append("For <b>").Append(H(d.Company.Name)).Append("</b><div class=\"sig\"></div>Authorised Signatory");
        sb.Append("</td></tr></table>");
        // The party's confirmation box follows the signature block and appears only when the
        // profile asks for it and the document has a party.
        AppendPartyConfirmation(sb, d, p, a5);
        if (!string.IsNullOrWhiteSpace(p.Footer)) sb.Append("<p class=\"c muted\">").Append(H(p.Footer)).Append("</p>");
        sb.Append("</td></tr></tbody></table>");
        sb.Append("</div>");
        // The auto-print script goes after all content, so the page is complete before the load
        // handler fires.
        AppendAutoPrint(sb, p, autoPrint);
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// CSS for the printed page: the paper size and margin, a floating sheet in the screen preview,
    /// repeated table heads, rows kept whole, and the on-screen buttons hidden in print.
    /// </summary>
    private static void AppendPaperCss(StringBuilder sb, PrintProfile p)
    {
        // The profile's paper tuple supplies the CSS page size, the sheet width for the screen
        // preview, and one margin. The margin serves both as the printed page margin and as the
        // preview padding, so the preview matches the printout.
        var (paper, width, margin) = p.Paper;
        // The @page rule is what the browser's print dialog uses for paper size and margins.
        sb.Append("@page{size:").Append(paper).Append(";margin:").Append(margin).Append('}');
        // exact backgrounds when printing, so banding/shading survives the printer's ink saver
        sb.Append("*{box-sizing:border-box}html{-webkit-print-color-adjust:exact;print-color-adjust:exact}body{margin:0}");
        // screen preview: the sheet floats on the page background
        sb.Append("@media screen{body{background:#e5e7eb;padding:16px 0}.doc{width:").Append(width).Append(";min-height:calc(").Append(width).Append(" * 1.414);margin:0 auto;background:#fff;padding:").Append(margin).Append(";box-shadow:0 2px 10px rgba(0,0,0,.18)}}");
        // In print the sheet drops its own width and padding, because the @page margin already
        // frames it.
        sb.Append("@media print{.doc{width:100%;margin:0;padding:0}}");
        // On screen every page of a paginated bill is a sheet of its own; in print they are one document - first page first
        sb.Append("@media screen{.doc+.doc{margin-top:18px}}.doc.sheet{break-after:page;page-break-after:always}.doc.sheet.last{break-after:auto;page-break-after:auto}");
        // .pg is the page's header/footer harness; its own cells carry no border or padding
        sb.Append(".pg{width:100%;border-collapse:collapse}.pg>thead>tr>td,.pg>tbody>tr>td{border:0 !important;padding:0 !important}.pg>tbody>tr{break-inside:auto !important;page-break-inside:auto !important}");
        // Table heads are set to repeat on each printed page, and ordinary rows are kept whole.
        // This is what makes the general layout's header and the items header carry over.
        sb.Append("thead{display:table-header-group}tr{break-inside:avoid;page-break-inside:avoid}.keep{break-inside:avoid;page-break-inside:avoid}");
        sb.Append(".sheet-tag{position:fixed;top:8px;left:8px;font:12px 'Segoe UI',Arial;color:#374151;background:#fff;padding:4px 10px;border-radius:6px;box-shadow:0 1px 4px rgba(0,0,0,.15)}");
        sb.Append(".noprint{position:fixed;top:8px;right:8px;padding:8px 18px;font-size:14px;background:#0B6FC2;color:#fff;border:0;border-radius:6px;cursor:pointer}");
        // Both the print button and the paper tag are screen-only.
        sb.Append("@media print{.noprint,.sheet-tag{display:none}}");
    }

    /// <summary>
    /// Several documents as print jobs: bills whose rendered stylesheet is the same share one page,
    /// one after another, with a print button. Auto-print prints each page in turn.
    /// </summary>
    public static IReadOnlyList<string> HtmlMany(IReadOnlyList<(PrintDocument Doc, PrintProfile Profile)> bills, bool autoPrint)
    {
        // Bills are grouped by their exact rendered stylesheet text, so bills on the same paper
        // and layout share one page. Each group keeps the profile of its first bill, which alone
        // decides the auto-print copy count.
        var sheets = new List<(string Style, PrintProfile Profile, List<string> Pages)>();
        foreach (var (d, p) in bills)
        {
            // Each bill is rendered without auto-print, so its markup has no print script of its
            // own. Only the .doc part and its page styles are reused.
            var one = Html(d, p, false);
            var style = Between(one, "<style>", "</style>");
            // The slice starts at the first .doc div, which drops the print button and the paper
            // tag that sit before it.
            var start = one.IndexOf("<div class=\"doc\"", StringComparison.Ordinal);
            // The slice ends at the first script after the sheet: the PaginateScript for tax
            // invoices, the closing body tag otherwise. Every bill's pagination script is left
            // out, and one copy is added per group below.
            var script = one.IndexOf("<script", start < 0 ? 0 : start, StringComparison.Ordinal);
            var end = script > 0 ? script : one.LastIndexOf("</body>", StringComparison.Ordinal);
            // A bill whose markup lacks the style block or the sheet is skipped rather than
            // failing the whole batch; its page is simply missing from the output.
            if (style is null || start < 0 || end < start) continue;
            var adoc = one[start..end];
            var i = sheets.FindIndex(x => x.Style == style);
            // The first bill with a new stylesheet opens a group; later bills with identical CSS
            // are appended to it in input order.
            if (i < 0) sheets.Add((style, p, [adoc]));
            else sheets[i].Pages.Add(adoc);
        }
        return sheets.Select(g =>
        {
            var sb = new StringBuilder();
            // The combined page reuses the group's stylesheet and titles itself with the bill
            // count, for example "3 bills".
            sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>")
              .Append(g.Pages.Count).Append(" bills</title><style>")
              .Append(g.Style)
              .Append(".doc,.doc.sheet.last{break-after:page;page-break-after:always}")
              .Append(".doc:last-of-type,.doc.sheet.last:last-of-type{break-after:auto;page-break-after:auto}")
              .Append("@media screen{.doc+.doc{margin-top:18px}}</style></head><body>");
            if (!autoPrint)
                sb.Append("<button class=\"noprint\" onclick=\"window.print()\">Print ")
                  .Append(g.Pages.Count).Append(g.Pages.Count == 1 ? " bill" : " bills").Append(" (Ctrl+P)</button>");
            foreach (var page in g.Pages) sb.Append(page);
            // Tax invoices are paginated once, after all the bills are on the page.
            if (g.Pages.Any(b => b.Contains("data-paginate", StringComparison.Ordinal)))
                sb.Append(PaginateScript);
            // Auto-print for the whole group uses the first bill's copy count.
            AppendAutoPrint(sb, g.Profile, autoPrint);
            sb.Append("</body></html>");
            return sb.ToString();
        }).ToList();
    }

    /// <summary>The matching piece between two markers, or <c>null</c> if either is missing.</summary>
    private static string? Between(string s, string from, string to)
    {
        // Only the first opening marker counts, and the closing marker is searched after it.
        // Between("<style>a</style>", "<style>", "</style>") returns "a".
        var i = s.IndexOf(from, StringComparison.Ordinal);
        if (i < 0) return null;
        i += from.Length;
        var j = s.IndexOf(to, i, StringComparison.Ordinal);
        return j < 0 ? null : s[i..j];
    }

    private static void AppendAutoPrint(StringBuilder sb, PrintProfile p, bool autoPrint)
    {
        // Without auto-print nothing is added and the page waits for the on-screen button.
        if (!autoPrint) return;
        // The copy count is held between 1 and 5, so 0 prints once and 9 prints five times.
        var copies = Math.Clamp(p.Copies, 1, 5);
        // After the page loads, the script waits 300 ms, then calls window.print() once per copy
        // in a loop.
        sb.Append("<script>window.addEventListener('load',function(){setTimeout(function(){for(var i=0;i<")
          .Append(copies).Append(";i++){window.print();}},300);});</script>");
    }

    /// <summary>
    /// Optional dates print as two-digit-year dates such as "05-Mar-24"; a missing date gives an
    /// empty string, so the grid cell stays blank.
    /// </summary>
    private static string D(DateOnly? d) =>
        d is { } date ? date.ToString("dd-MMM-yy", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

    // --------------------------------------------------------- Statutory invoice layout ---

    /// <summary>
    /// Tally-style tax invoice: e-invoice IRN block, seller, consignee and buyer, dispatch details, the items
    /// table, HSN/SAC tax summary, bank details, declaration and signature. Long bills are split into pages by
    /// <see cref="PaginateScript"/>.
    /// </summary>
    public static string TaxInvoiceHtml(PrintDocument d, PrintProfile p, bool autoPrint)
    {
        // A missing details record is replaced by an empty one, so every dispatch and IRN field
        // below can be read without null checks and just prints blank.
        var x = d.Details ?? new PrintInvoiceDetails();
        bool a5 = p.Layout == PrintLayout.A5;
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(H(d.Title + " " + d.Number)).Append("</title><style>");
        AppendPaperCss(sb, p);
        // The statutory layout uses smaller type than the general one: 8.5 px on A5 and 11 px
        // otherwise.
        sb.Append("body{font-family:Arial,'Segoe UI',sans-serif;font-size:").Append(a5 ? "8.5px" : "11px").Append(";color:#000}");
        sb.Append("table{width:100%;border-collapse:collapse}td,th{vertical-align:top;padding:1px 4px}");
        sb.Append(".box{border:1px solid #000}.bl{border-left:1px solid #000}.br{border-right:1px solid #000}.bt{border-top:1px solid #000}.bb{border-bottom:1px solid #000}");
        sb.Append(".r{text-align:right}.c{text-align:center}.b{font-weight:700}.i{font-style:italic}.lbl{font-size:.9em}.v{font-weight:700;min-height:1.2em}");
        sb.Append(".title{font-size:").Append(a5 ? "13px" : "17px").Append(";font-weight:700;text-align:center}");
        sb.Append(".items th{border:1px solid #000;font-weight:400;font-size:.92em}.items td{border-left:1px solid #000;border-right:1px solid #000}");
        sb.Append(".items .fill td{height:").Append(a5 ? "40px" : "90px").Append("}.items .tot td{border:1px solid #000;font-weight:700}");
        sb.Append(".hsn th,.hsn td{border:1px solid #000;text-align:right}.hsn th{font-weight:400}.hsn td:first-child,.hsn th:first-child{text-align:left}");
        sb.Append(".pgno{text-align:right;font-size:.85em;min-height:0}.items .cont td{border-top:1px solid #000;text-align:right;font-style:italic;padding:2px 6px}");
        sb.Append(".qr{width:").Append(a5 ? "28mm" : "36mm").Append(";height:").Append(a5 ? "28mm" : "36mm").Append("}.qr svg{width:100%;height:100%}");
        sb.Append("</style></head><body>");
        // The preview tag tells the user which paper the profile prints on, since the on-screen
        // sheet is only a preview of that size.
        if (!autoPrint)
            sb.Append("<button class=\"noprint\" onclick=\"window.print()\">Print (Ctrl+P)</button>"
                + "<div class=\"sheet-tag\">Preview on ").Append(H(p.Paper.Item1))
              .Append(" - the print fills this paper</div>");
        // The printable width and height in millimetres are written with the invariant culture, so
        // a decimal point, not a comma, reaches the script's parseFloat.
        var (pageW, pageH) = p.PrintableMm;
        // data-paginate marks this sheet for PaginateScript. The script reads data-page-h to
        // decide how many item rows fit, and data-page-w to lay the sheet out at print width while
        // it measures.
        sb.Append("<div class=\"doc\" data-paginate=\"1\" data-page-w=\"").Append(pageW.ToString(System.Globalization.CultureInfo.InvariantCulture))
          .Append("\" data-page-h=\"").Append(pageH.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("\">");
        // The .ph block is the page head the script clones onto every sheet. Its empty .pgno div
        // receives "Page i of n" only when the bill runs to more than one page.
        sb.Append("<div class=\"ph\"><div class=\"pgno\"></div>");
        // The e-Invoice badge and the IRN block appear only when the document carries an IRN.
        bool einvoice = !string.IsNullOrWhiteSpace(d.Irn);
        // A profile title is printed as typed. The document title is passed through TitleCase, so
        // an all-capitals title reads as "Tax Invoice" style.
        sb.Append("<table><tr><td style=\"width:30%\"></td><td class=\"title\" style=\"width:40%\">").Append(H(string.IsNullOrWhiteSpace(p.Title) ? TitleCase(d.Title) : p.Title))
          .Append("</td><td class=\"r b\" style=\"width:30%\">").Append(einvoice ? "e-Invoice" : string.Empty).Append("</td></tr></table>");
        if (einvoice)
        {
            sb.Append("<table><tr><td style=\"vertical-align:bottom\"><table style=\"width:auto\">");
            sb.Append("<tr><td>IRN</td><td>:</td><td class=\"b\" style=\"word-break:break-all;max-width:110mm\">").Append(H(d.Irn)).Append("</td></tr>");
            if (!string.IsNullOrWhiteSpace(x.IrnAckNo))
                sb.Append("<tr><td>Ack No.</td><td>:</td><td class=\"b\">").Append(H(x.IrnAckNo)).Append("</td></tr>");
            if (x.IrnAckDate.HasValue)
                sb.Append("<tr><td>Ack Date</td><td>:</td><td class=\"b\">").Append(D(x.IrnAckDate)).Append("</td></tr>");
            sb.Append("</table></td><td class=\"r\" style=\"width:1%\">");
            if (!string.IsNullOrWhiteSpace(x.IrnQr))
            {
                string? irnSvg = null;
                // If encoding the IRN QR text fails with ArgumentException, the QR is simply left
                // out and the IRN, Ack No. and Ack Date text still print.
                try { irnSvg = QrCode.EncodeText(x.IrnQr, QrEcc.Low, -1).ToSvg(2); }
                catch (ArgumentException) { }   // text too long for a QR code
                if (irnSvg is not null) sb.Append("<div class=\"qr\">").Append(irnSvg).Append("</div>");
            }
            sb.Append("</td></tr></table>");
        }
        // The boxed grid has two halves: seller, consignee and buyer on the left, and on the right
        // the table of labelled document and dispatch cells.
        sb.Append("<table class=\"box\"><tr><td class=\"br\" style=\"width:50%;padding:0\">");
        sb.Append("<div style=\"padding:2px 4px\" class=\"bb\">");
        if (p.ShowLogo && !string.IsNullOrWhiteSpace(d.Company.LogoPath) && File.Exists(d.Company.LogoPath))
            sb.Append("<img src=\"").Append(H(new Uri(d.Company.LogoPath).AbsoluteUri)).Append("\" style=\"max-height:40px;float:right\">");
        sb.Append("<div class=\"b\" style=\"font-size:1.12em\">").Append(H(d.Company.Name)).Append("</div>");
        foreach (var l in d.Company.AddressLines.Where(l => !string.IsNullOrWhiteSpace(l)))
            sb.Append("<div>").Append(H(l)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(d.Company.Gstin))
            sb.Append("<div>GSTIN/UIN: ").Append(H(d.Company.Gstin)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(d.Company.State))
            sb.Append("<div>State Name : ").Append(H(d.Company.State)).Append(StateCodePart(d.Company.StateCode)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(d.Company.Cin))
            sb.Append("<div>CIN: ").Append(H(d.Company.Cin)).Append("</div>");
        // Unlike the general layout, email is labelled "E-Mail: " here, and entries are dropped
        // only when null, since the Length > 0 patterns already rule out empty strings.
        var contact = string.Join("  ", new[] { d.Company.Phone is { Length: > 0 } ph ? "Ph: " + ph : null, d.Company.Email is { Length: > 0 } mail ? "E-Mail: " + mail : null }.Where(v => v is not null));
        if (contact.Length > 0) sb.Append("<div>").Append(H(contact)).Append("</div>");
        sb.Append("</div>");
        var buyer = d.Party;
        // The consignee falls back to the buyer, so a bill with no separate ship-to address still
        // shows both blocks with the same party.
        var consignee = d.ShipTo ?? d.Party;
        if (consignee is not null)
            AppendTallyParty(sb, "Consignee (Ship to)", consignee, x.ShipToStateCode ?? (d.ShipTo is null ? x.BuyerStateCode : null), true);
        if (buyer is not null)
            AppendTallyParty(sb, "Buyer (Bill to)", buyer, x.BuyerStateCode, false);
        // The party balance sits under the buyer block when the profile shows balances.
        if (p.ShowPartyBalance && !string.IsNullOrWhiteSpace(d.PartyBalance))
            sb.Append("<div style=\"padding:0 4px\">").Append(H(d.PartyBalance)).Append("</div>");
        sb.Append("</td><td style=\"width:50%;padding:0\"><table>");
        sb.Append("<tr>");
        // Each row holds two Cell entries; "br" adds the right border between the two halves. The
        // number label defaults to "Invoice No." when the details give none.
        Cell(sb, x.NumberLabel ?? "Invoice No.", d.Number, "br");
        Cell(sb, "Dated", d.Date.ToString("dd-MMM-yy", System.Globalization.CultureInfo.InvariantCulture), "");
        sb.Append("</tr>");
        sb.Append("<tr>");
        Cell(sb, "Delivery Note", x.DeliveryNote, "br");
        Cell(sb, "Mode/Terms of Payment", x.PaymentTerms, "");
        sb.Append("</tr>");
        sb.Append("<tr>");
        Cell(sb, "Reference No. & Date.", d.Reference, "br");
        Cell(sb, "Other References", x.OtherReferences, "");
        sb.Append("</tr>");
        sb.Append("<tr>");
        Cell(sb, "Buyer's Order No.", x.BuyersOrderNo, "br");
        Cell(sb, "Dated", D(x.BuyersOrderDate), "");
        sb.Append("</tr>");
        sb.Append("<tr>");
        Cell(sb, "Dispatch Doc No.", x.DispatchDocNo, "br");
        Cell(sb, "Delivery Note Date", D(x.DeliveryNoteDate), "");
        sb.Append("</tr>");
        sb.Append("<tr>");
        Cell(sb, "Dispatched through", x.DispatchedThrough, "br");
        Cell(sb, "Destination", x.Destination, "");
        sb.Append("</tr>");
        sb.Append("<tr>");
        Cell(sb, "Bill of Lading/LR-RR No.", x.LrRrNo, "br");
        Cell(sb, "Motor Vehicle No.", x.VehicleNo, "");
        sb.Append("</tr>");
        // The e-Way Bill row appears only when a number exists. Its empty second cell keeps the
        // two-column grid and bottom border intact.
        if (!string.IsNullOrWhiteSpace(x.EWayBillNo))
        {
            sb.Append("<tr>");
            Cell(sb, "e-Way Bill No.", x.EWayBillNo, "br");
            Cell(sb, string.Empty, null, "");
            sb.Append("</tr>");
        }
        // Terms of Delivery spans both columns and is always drawn, even when blank, so the grid
        // keeps its full height.
        sb.Append("<tr><td colspan=\"2\"><div class=\"lbl\">Terms of Delivery</div><div class=\"v\">").Append(H(x.TermsOfDelivery)).Append("</div></td></tr>");
        sb.Append("</table></td></tr></table>");
        // This closes .ph. Everything above is repeated at the top of each paginated sheet.
        sb.Append("</div>");

        bool hsn = p.ShowHsn;
        // The tax-inclusive rate column is shown only when tax columns are on and at least one
        // item carries a positive GST rate.
        bool inclusive = p.ShowTaxColumns && d.Items.Any(i => i.GstPercent.GetValueOrDefault() > 0);
        // The discount column is shown when any item has a non-zero discount, negative ones
        // included.
        bool discount = d.Items.Any(i => i.DiscountPercent.GetValueOrDefault() != 0);
        // Blank pads a row with empty cells so every row spans the full column count; a negative
        // count yields no cells instead of failing.
        string Blank(int count) => string.Concat(Enumerable.Repeat("<td></td>", Math.Max(0, count)));

        sb.Append("<table class=\"items\" style=\"border-left:1px solid #000;border-right:1px solid #000\"><thead><tr><th style=\"width:4%\">Sl<br>No.</th><th>Description of Goods</th>");
        if (hsn) sb.Append("<th style=\"width:10%\">HSN/SAC</th>");
        sb.Append("<th style=\"width:11%\">Quantity</th>");
        if (inclusive) sb.Append("<th style=\"width:9%\">Rate<br><span style=\"font-size:.85em\">(Incl. of Tax)</span></th>");
        sb.Append("<th style=\"width:9%\">Rate</th><th style=\"width:5%\">per</th>");
        if (discount) sb.Append("<th style=\"width:6%\">Disc. %</th>");
        sb.Append("<th style=\"width:13%\">Amount</th></tr></thead><tbody>");
        // The base columns are Sl No., Description, Quantity, Rate, per and Amount, six in all;
        // each optional column adds one. With HSN, inclusive rate and discount all shown there are
        // 9.
        int cols = 6 + (hsn ? 1 : 0) + (inclusive ? 1 : 0) + (discount ? 1 : 0);
        int n = 0;
        foreach (var it in d.Items)
        {
            // Item rows carry the class "it". PaginateScript moves only these rows between sheets;
            // every other body row is treated as tail and goes on the last sheet.
            sb.Append("<tr class=\"it\"><td class=\"r\">").Append(++n).Append("</td><td><span class=\"b\">").Append(H(it.Name)).Append("</span>");
            if (p.ShowItemDescription && !string.IsNullOrWhiteSpace(it.Note))
                sb.Append("<div class=\"i\" style=\"white-space:pre-line;padding-left:8px\">").Append(H(it.Note)).Append("</div>");
            sb.Append("</td>");
            if (hsn) sb.Append("<td>").Append(H(it.Hsn)).Append("</td>");
            sb.Append("<td class=\"r b\">").Append(Q(it.Quantity)).Append(' ').Append(H(it.Unit));
            // Free quantity prints under the billed quantity as "+ 2 free" and is not added into
            // it.
            if (it.FreeQuantity > 0)
                sb.Append("<div style=\"font-weight:400\">+ ").Append(Q(it.FreeQuantity)).Append(" free</div>");
            sb.Append("</td>");
            // The inclusive rate is the rate grossed up by the item's GST and rounded half away
            // from zero: 84.75 at 18% is 100.005, which prints as 100.01. Items with no GST leave
            // the cell empty.
            if (inclusive)
                sb.Append("<td class=\"r\">").Append(it.GstPercent is { } gst && gst > 0
                    ? M(Math.Round(it.Rate * (1 + gst / 100), 2, MidpointRounding.AwayFromZero))
                    : string.Empty).Append("</td>");
            sb.Append("<td class=\"r\">").Append(M(it.Rate)).Append("</td><td>").Append(H(it.Unit)).Append("</td>");
            if (discount)
                sb.Append("<td class=\"r\">").Append(it.DiscountPercent is { } dp && dp != 0 ? dp.ToString("0.##", In) + "%" : string.Empty).Append("</td>");
            sb.Append("<td class=\"r b\">").Append(M(it.Amount)).Append("</td></tr>");
        }
        // One spacer row separates the items from the tax and round-off rows, and only when such
        // rows follow.
        if (d.Taxes.Count > 0 || d.RoundOff != 0)
            sb.Append("<tr><td></td><td style=\"height:8px\"></td>").Append(Blank(cols - 2)).Append("</tr>");
        // A tax row fills the full width as empty Sl cell, italic label, cols-3 blanks and the
        // amount, which adds up to cols cells.
        foreach (var (label, amt) in d.Taxes)
            sb.Append("<tr><td></td><td class=\"r b i\">").Append(H(label)).Append("</td>").Append(Blank(cols - 3)).Append("<td class=\"r b\">").Append(M(amt)).Append("</td></tr>");
        // A negative round-off prints "Less :" on the left and its size in brackets, so -0.40
        // shows as "(-)0.40"; a positive one prints plainly.
        if (d.RoundOff != 0)
            sb.Append("<tr><td></td><td class=\"b i\"><span style=\"float:left;font-weight:400\">").Append(d.RoundOff < 0 ? "Less :" : string.Empty)
              .Append("</span><span style=\"float:right\">Round Off</span></td>").Append(Blank(cols - 3))
              .Append("<td class=\"r b\">").Append(d.RoundOff < 0 ? "(-)" + M(-d.RoundOff) : M(d.RoundOff)).Append("</td></tr>");
        // The fill row has its height set by CSS. PaginateScript clones it onto every sheet and
        // then stretches it so each sheet's table reaches the bottom of the page.
        sb.Append("<tr class=\"fill\"><td></td><td></td>").Append(Blank(cols - 2)).Append("</tr>");
        // Total quantity is shown only when all items share one unit, with a missing unit counted
        // as "". Items in kg and pcs give a blank cell rather than a meaningless sum.
        var units = d.Items.Select(i => i.Unit ?? string.Empty).Distinct().ToList();
        var totalQuantity = units.Count == 1 ? Q(d.Items.Sum(i => i.Quantity)) + " " + units[0] : string.Empty;
        // The total row has class "tot". On the last sheet the script places it after the fill
        // row, so the totals sit at the foot of the table.
        sb.Append("<tr class=\"tot\"><td></td><td class=\"r\" style=\"font-weight:400\">Total</td>");
        if (hsn) sb.Append("<td></td>");
        // The blanks cover every column between Quantity and Amount. With HSN shown and 9 columns
        // that is 9-4-1 = 4 cells: inclusive rate, rate, per and discount.
        sb.Append("<td class=\"r\">").Append(H(totalQuantity)).Append("</td>").Append(Blank(cols - (hsn ? 4 : 3) - 1))
          .Append("<td class=\"r\" style=\"font-size:1.15em\">₹ ").Append(M(d.Total)).Append("</td></tr></tbody></table>");

        // The .pf block holds everything after the items table. PaginateScript attaches it only to
        // the last sheet and counts its height when deciding whether the totals still fit there.
        sb.Append("<div class=\"pf\">");
        sb.Append("<table class=\"box\" style=\"border-top:0\"><tr><td>Amount Chargeable (in words)</td><td class=\"r i\">E. &amp; O.E</td></tr>")
          .Append("<tr><td colspan=\"2\" class=\"b\" style=\"font-size:1.08em\">").Append(H(InrInWords(d.Total))).Append("</td></tr></table>");
        // The HSN summary needs both the tax columns and the HSN column switched on; otherwise it
        // is left out, together with its tax-in-words line.
        IReadOnlyList<HsnTaxLine> hsnRows = !p.ShowTaxColumns || !p.ShowHsn ? Array.Empty<HsnTaxLine>() : HsnSummary(d);
        if (hsnRows.Count > 0)
        {
            // One row with integrated tax switches the whole summary to the IGST layout with a
            // single rate/amount pair.
            bool igst = hsnRows.Any(h => h.Integrated != 0);
            sb.Append("<table class=\"hsn\" style=\"border-top:0\"><tr><th rowspan=\"2\" class=\"c\" style=\"text-align:center\">HSN/SAC</th><th rowspan=\"2\">Taxable<br>Value</th>");
            sb.Append(igst
                ? "<th colspan=\"2\" style=\"text-align:center\">IGST</th>"
                : "<th colspan=\"2\" style=\"text-align:center\">CGST</th><th colspan=\"2\" style=\"text-align:center\">SGST/UTGST</th>");
            sb.Append("<th rowspan=\"2\">Total<br>Tax Amount</th></tr><tr>");
            sb.Append(igst ? "<th>Rate</th><th>Amount</th>" : "<th>Rate</th><th>Amount</th><th>Rate</th><th>Amount</th>").Append("</tr>");
            foreach (var row in hsnRows)
            {
                sb.Append("<tr><td>").Append(H(row.Hsn)).Append("</td><td>").Append(M(row.Taxable)).Append("</td>");
                if (igst)
                    sb.Append("<td>").Append(Pct(row.Rate)).Append("</td><td>").Append(M(row.Integrated)).Append("</td>");
                else
                    sb.Append("<td>").Append(Pct(row.Rate / 2)).Append("</td><td>").Append(M(row.Central)).Append("</td><td>").Append(Pct(row.Rate / 2)).Append("</td><td>").Append(M(row.State)).Append("</td>");
                sb.Append("<td>").Append(M(row.TotalTax)).Append("</td></tr>");
            }
            // Summary totals are re-summed from the rows shown, so they match the table including
            // any adjustment placed on the largest row.
            sb.Append("<tr class=\"b\"><td class=\"r\" style=\"text-align:right\">Total</td><td>").Append(M(hsnRows.Sum(h => h.Taxable))).Append("</td>");
            if (igst)
                sb.Append("<td></td><td>").Append(M(hsnRows.Sum(h => h.Integrated))).Append("</td>");
            else
                sb.Append("<td></td><td>").Append(M(hsnRows.Sum(h => h.Central))).Append("</td><td></td><td>").Append(M(hsnRows.Sum(h => h.State))).Append("</td>");
            sb.Append("<td>").Append(M(hsnRows.Sum(h => h.TotalTax))).Append("</td></tr></table>");
            sb.Append("<div class=\"box\" style=\"border-top:0;border-bottom:0;padding:3px 4px\">Tax Amount (in words) :  <span class=\"b\" style=\"font-size:1.08em\">")
              .Append(H(InrInWords(hsnRows.Sum(h => h.TotalTax)))).Append("</span></div>");
        }
        // The remarks and bank box only takes a top border when no HSN table sits above it to
        // supply one.
        sb.Append("<table class=\"box\" style=\"border-top:").Append(hsnRows.Count > 0 ? "0" : "1px solid #000").Append("\"><tr><td style=\"width:50%;vertical-align:bottom\">");
        if (!string.IsNullOrWhiteSpace(d.Narration))
            sb.Append("<div>Remarks: <span class=\"b\">").Append(H(d.Narration)).Append("</span></div>");
        if (!string.IsNullOrWhiteSpace(d.Company.Pan))
            sb.Append("<div style=\"margin-top:6px\">Company's PAN <span style=\"margin-left:40px\">: <b>").Append(H(d.Company.Pan)).Append("</b></span></div>");
        sb.Append("</td><td style=\"width:50%\">");
        if (p.ShowBankDetails && !string.IsNullOrWhiteSpace(d.Company.BankAccount))
        {
            sb.Append("<div>Company's Bank Details</div><table style=\"width:auto\">");
            sb.Append("<tr><td style=\"padding:0 8px 0 0\">Bank Name</td><td>: <b>").Append(H(d.Company.BankName)).Append("</b></td></tr>");
            sb.Append("<tr><td style=\"padding:0 8px 0 0\">A/c No.</td><td>: <b>").Append(H(d.Company.BankAccount)).Append("</b></td></tr>");
            sb.Append("<tr><td style=\"padding:0 8px 0 0\">Branch &amp; IFS Code</td><td>: <b>")
              .Append(H(string.Join(" & ", new[] { d.Company.BankBranch, d.Company.BankIfsc }.Where(v => !string.IsNullOrWhiteSpace(v)))))
              .Append("</b></td></tr></table>");
        }
        if (p.ShowUpi && !string.IsNullOrWhiteSpace(d.Company.UpiId))
            sb.Append("<div>UPI : <b>").Append(H(d.Company.UpiId)).Append("</b></div>");
        AppendUpiQr(sb, d, p, a5 ? "22mm" : "28mm");
        sb.Append("</td></tr><tr><td class=\"br bt\">");
        // When the document has no declaration, a standard invoice declaration is printed instead.
        var declaration = !string.IsNullOrWhiteSpace(d.Declaration)
            ? d.Declaration
            : "We declare that this invoice shows the actual price of the goods described and that all particulars are true and correct.";
        sb.Append("<div style=\"text-decoration:underline\">Declaration</div><div>").Append(H(declaration)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(p.Terms))
            sb.Append("<div style=\"margin-top:3px\">").Append(H(p.Terms)).Append("</div>");
        sb.Append("</td><td class=\"bt r\" style=\"vertical-align:top\">");
        if (p.ShowSignature)
            sb.Append("<div class=\"b\">for ").Append(H(d.Company.Name)).Append("</div><div style=\"height:").Append(a5 ? "28px" : "44px").Append("\"></div><div>Authorised Signatory</div>");
        sb.Append("</td></tr></table>");
        AppendPartyConfirmation(sb, d, p, a5);
        // The jurisdiction line is built only from a non-blank jurisdiction, as "Subject to X
        // jurisdiction".
        var jurisdiction = string.IsNullOrWhiteSpace(d.Jurisdiction) ? null : "Subject to " + d.Jurisdiction + " jurisdiction";
        if (jurisdiction is not null)
            sb.Append("<div class=\"c\" style=\"margin-top:3px\">").Append(H(jurisdiction)).Append("</div>");
        sb.Append("<div class=\"c\" style=\"margin-top:3px\">This is a Computer Generated Invoice</div>");
        if (!string.IsNullOrWhiteSpace(p.Footer))
            sb.Append("<div class=\"c\">").Append(H(p.Footer)).Append("</div>");
        sb.Append("</div>");
        sb.Append("</div>");
        // The script finds the .ph head, the items table and the .pf footer in each marked sheet
        // and measures them at print width. It packs "it" rows onto pages with room for a
        // continuation line. If totals and footer do not fit under the last rows, the last row
        // moves to a final page with them. Each page gets a cloned head, table head and fill row.
        // The last page also gets the tail rows, totals and footer; the others end with "continued
        // on page n". A stretch pass then grows each fill row to the page bottom. Heads too tall
        // to fit leave the bill unsplit.
        sb.Append(PaginateScript);
        AppendAutoPrint(sb, p, autoPrint);
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Rates print with up to two decimals and a percent sign: 9 gives "9%", 2.5 gives "2.5%".
    /// </summary>
    private static string Pct(decimal v) => v.ToString("0.##", In) + "%";

    /// <summary>
    /// A state code is appended as ", Code : 27" style text only when one is given, so the state
    /// line never ends in a dangling label.
    /// </summary>
    private static string StateCodePart(string? code) =>
        string.IsNullOrWhiteSpace(code) ? string.Empty : ", Code : " + code;

    /// <summary>Sentence-cases a title that was typed fully upper-case ("PURCHASE INVOICE" to "Purchase Invoice"); mixed-case titles are left alone.</summary>
    private static string TitleCase(string title) =>
        title.Length > 0 && title == title.ToUpperInvariant()
            ? In.TextInfo.ToTitleCase(title.ToLowerInvariant())
            : title;

    /// <summary>One consignee / buyer block in the Tally-style bill: name, address, GSTIN, state firmly labelled.</summary>
    private static void AppendTallyParty(StringBuilder sb, string label, PrintParty party, string? stateCode, bool consignee)
    {
        // The label and the party name open each block; the following lines are added only for
        // non-blank fields, so an empty field leaves no stray label.
        sb.Append("<div class=\"bb\" style=\"padding:2px 4px\"><div class=\"lbl\">").Append(H(label)).Append("</div>")
          .Append("<div class=\"b\" style=\"font-size:1.05em\">").Append(H(party.Name)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(party.Address))
            sb.Append("<div>").Append(H(party.Address).Replace("\n", "<br>")).Append("</div>");
        if (!string.IsNullOrWhiteSpace(party.Gstin))
            sb.Append("<div>GSTIN/UIN <span style=\"margin-left:16px\">: ").Append(H(party.Gstin)).Append("</span></div>");
        if (!string.IsNullOrWhiteSpace(party.State))
            sb.Append("<div>State Name <span style=\"margin-left:12px\">: ").Append(H(party.State)).Append(StateCodePart(stateCode)).Append("</span></div>");
        // The contact phone is printed only in the buyer block; the consignee block leaves it out.
        if (!consignee && !string.IsNullOrWhiteSpace(party.Phone))
            sb.Append("<div>Contact <span style=\"margin-left:22px\">: ").Append(H(party.Phone)).Append("</span></div>");
        sb.Append("</div>");
    }

    /// <summary>Plain party block for non-invoice documents: name, address, GSTIN, state, contact.</summary>
    private static void AppendParty(StringBuilder sb, PrintParty party)
    {
        // The name is always printed; address, state, GSTIN and phone follow only when non-blank,
        // in that order.
        sb.Append("<b>").Append(H(party.Name)).Append("</b>");
        if (!string.IsNullOrWhiteSpace(party.Address)) sb.Append("<div>").Append(H(party.Address).Replace("\n", "<br>")).Append("</div>");
        if (!string.IsNullOrWhiteSpace(party.State)) sb.Append("<div>State: ").Append(H(party.State)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(party.Gstin)) sb.Append("<div>GSTIN: ").Append(H(party.Gstin)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(party.Phone)) sb.Append("<div>Ph: ").Append(H(party.Phone)).Append("</div>");
    }

    /// <summary>One labelled cell of the invoice's dispatch-details grid.</summary>
    internal static void Cell(StringBuilder s, string label, string? value, string extra = "")
    {
        // The extra class is added after "bb", so passing "br" gives a cell with bottom and right
        // borders. A null value encodes to an empty div that still keeps its minimum height
        // through the v class.
        s.Append("<td class=\"bb ").Append(extra).Append("\" style=\"width:50%\"><div class=\"lbl\">").Append(H(label))
         .Append("</div><div class=\"v\">").Append(H(value)).Append("</div></td>");
    }

    // ---------------------------------------------------------------- Financial vouchers ---

    private static string VoucherHtml(PrintDocument d, AccountingVoucherModel v, PrintProfile p, bool autoPrint)
    {
        // Vouchers use slightly larger type than the general bill: 11 px on A5 and 12.5 px
        // otherwise.
        bool a5 = p.Layout == PrintLayout.A5;
        // The voucher's own title is the default; a non-blank profile title replaces it in both
        // the banner and the window title.
        var title = string.IsNullOrWhiteSpace(p.Title) ? v.Title : p.Title;
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>").Append(H(title + " " + d.Number)).Append("</title><style>");
        AppendPaperCss(sb, p);
        sb.Append("body{font-family:'Segoe UI',Arial,sans-serif;font-size:").Append(a5 ? "11px" : "12.5px").Append(";color:#111}");
        sb.Append("h1{font-size:").Append(a5 ? "16px" : "19px").Append(";margin:0}.c{text-align:center}.r{text-align:right}.muted{color:#555}");
        sb.Append(".t{text-align:center;font-weight:700;letter-spacing:1px;text-transform:uppercase;border-top:1px solid #444;border-bottom:1px solid #444;padding:3px;margin:8px 0 6px}");
        sb.Append("table{width:100%;border-collapse:collapse}.box td,.box th{border:1px solid #444;padding:4px 6px;vertical-align:top}.box th{background:#eef3f8;font-weight:600}");
        sb.Append(".lbl{color:#555;font-size:.9em}.acc{font-weight:700}.bill td{border:0;padding:0 0 0 14px;font-size:.92em}.sig{height:44px}.plain td{border:0;padding:1px 0}</style></head><body>");
        if (!autoPrint) sb.Append("<button class=\"noprint\" onclick=\"window.print()\">Print (Ctrl+P)</button>");
        sb.Append("<div class=\"doc\">");
        sb.Append("<div class=\"c\">");
        if (p.ShowLogo && !string.IsNullOrWhiteSpace(d.Company.LogoPath) && File.Exists(d.Company.LogoPath))
            sb.Append("<img src=\"").Append(H(new Uri(d.Company.LogoPath).AbsoluteUri)).Append("\" style=\"max-height:44px\"><br>");
        sb.Append("<h1>").Append(H(d.Company.Name)).Append("</h1>");
        foreach (var l in d.Company.AddressLines.Where(l => !string.IsNullOrWhiteSpace(l)))
            sb.Append("<div>").Append(H(l)).Append("</div>");
        // The voucher header puts GSTIN, phone and email on one centred line joined by middle
        // dots, dropping blanks.
        var contact = string.Join("  ·  ", new[] { d.Company.Gstin is { Length: > 0 } gstin ? "GSTIN: " + gstin : null, d.Company.Phone is { Length: > 0 } ph ? "Ph: " + ph : null, d.Company.Email }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (contact.Length > 0) sb.Append("<div class=\"muted\">").Append(H(contact)).Append("</div>");
        sb.Append("</div>");
        sb.Append("<div class=\"t\">").Append(H(title)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(p.HeaderNote)) sb.Append("<div class=\"c muted\">").Append(H(p.HeaderNote)).Append("</div>");
        sb.Append("<table class=\"plain\"><tr><td>No. : <b>").Append(H(d.Number)).Append("</b></td>")
          .Append("<td class=\"r\">Dated : <b>").Append(d.Date.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture)).Append("</b></td></tr></table>");

        // Bills prints the bill references and note under an account row. A row with neither adds
        // nothing, and a reference or due date appears only when present.
        void Bills(AccountingRow r)
        {
            if (r.Bills.Count == 0 && r.Note is null) return;
            sb.Append("<table class=\"bill\">");
            foreach (var b in r.Bills)
                sb.Append("<tr><td>").Append(H(b.Label + (b.Reference.Length > 0 ? " " + b.Reference : "") + (b.DueDate is { } dd ? " (due " + dd.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture) + ")" : "")))
                  .Append("</td><td class=\"r\">").Append(M(b.Amount)).Append("</td></tr>");
            if (r.Note is not null) sb.Append("<tr><td colspan=\"2\" style=\"font-style:italic\">").Append(H(r.Note)).Append("</td></tr>");
            sb.Append("</table>");
        }

        // A journal shows Dr/Cr accounts in two money columns; every other voucher kind shows one
        // amount column with the paying-through account below.
        if (v.Kind == AccountingVoucherKind.Journal)
        {
            sb.Append("<table class=\"box\" style=\"margin-top:6px\"><thead><tr><th>Particulars</th><th class=\"r\" style=\"width:22%\">Debit</th><th class=\"r\" style=\"width:22%\">Credit</th></tr></thead><tbody>");
            foreach (var a in v.Accounts)
            {
                // Dr or Cr is decided only by whether Debit is positive, so a row with both sides
                // zero is labelled Cr and shows no amount.
                sb.Append("<tr><td><span class=\"acc\">").Append(a.Debit > 0 ? "Dr  " : "Cr  ").Append(H(a.Name)).Append("</span>");
                Bills(a);
                sb.Append("</td><td class=\"r\">").Append(a.Debit > 0 ? M(a.Debit) : "").Append("</td><td class=\"r\">").Append(a.Credit > 0 ? M(a.Credit) : "").Append("</td></tr>");
            }
            // Journal totals are summed from the rows. Equal debit and credit totals here show the
            // entry balances.
            sb.Append("<tr><td class=\"r\"><b>Total</b></td><td class=\"r\"><b>").Append(M(v.Accounts.Sum(a => a.Debit))).Append("</b></td><td class=\"r\"><b>").Append(M(v.Accounts.Sum(a => a.Credit))).Append("</b></td></tr></tbody></table>");
            if (v.Narration is not null) sb.Append("<p><b>Narration :</b> ").Append(H(v.Narration)).Append("</p>");
            // The journal's amount in words comes from the document, not from the voucher total.
            sb.Append("<p><b>Amount (in words) :</b> ").Append(H(d.AmountInWords)).Append("</p>");
        }
        else
        {
            // The single-column form lists each account with its amount, with no row borders
            // between them, so it reads as one block.
            sb.Append("<table class=\"box\" style=\"margin-top:6px\"><thead><tr><th>Particulars</th><th class=\"r\" style=\"width:24%\">Amount</th></tr></thead><tbody>");
            var first = true;
            foreach (var a in v.Accounts)
            {
                sb.Append("<tr><td style=\"border-bottom:0;border-top:0\">");
                // Only the first account gets the "Account :" caption. Its amount cell gets a
                // blank caption line so the amount lines up with the account name.
                sb.Append(first ? "<div class=\"lbl\">Account :</div>" : "");
                sb.Append("<div class=\"acc\">").Append(H(a.Name)).Append("</div>");
                Bills(a);
                sb.Append("</td><td class=\"r\" style=\"border-bottom:0;border-top:0\">").Append(first ? "<div class=\"lbl\">&nbsp;</div>" : "")
                  .Append("<b>").Append(M(a.Amount)).Append("</b></td></tr>");
                first = false;
            }
            sb.Append("<tr><td style=\"border-top:0\">");
            // The paying-through accounts are joined by commas under the voucher's own label, for
            // example a cash or bank caption.
            if (v.Through.Count > 0)
                sb.Append("<div class=\"lbl\" style=\"margin-top:6px\">").Append(H(v.ThroughLabel)).Append(" :</div><div><b>").Append(H(string.Join(", ", v.Through.Select(t => t.Name)))).Append("</b></div>");
            if (v.Reference is not null) sb.Append("<div style=\"margin-top:4px\">Ref. / Cheque No. : <b>").Append(H(v.Reference)).Append("</b></div>");
            if (v.Narration is not null) sb.Append("<div class=\"lbl\" style=\"margin-top:6px\">On account of :</div><div style=\"white-space:pre-line\">").Append(H(v.Narration)).Append("</div>");
            sb.Append("</td><td style=\"border-top:0\"></td></tr>");
            // The total row shows the voucher's own total with the rupee sign, next to the
            // document's amount in words.
            sb.Append("<tr><td><div class=\"lbl\">Amount (in words)</div><b>").Append(H(d.AmountInWords)).Append("</b></td><td class=\"r\" style=\"vertical-align:bottom\"><b>₹ ").Append(M(v.Total)).Append("</b></td></tr></tbody></table>");
        }

        // Who is confirming the balance: the party, or else the first account of the voucher.
        var party = v.Kind != AccountingVoucherKind.Journal
            ? d.Party?.Name ?? v.Accounts.FirstOrDefault()?.Name
            : null;
        // The confirmation is drawn only when the profile asks for it and a signer exists: the
        // party, or else the first account. Journals never have one.
        bool confirm = p.ShowPartyConfirmation && party is not null;

        // Balance confirmation on the left; who collected it and who keyed it in on the right.
        var balance = p.ShowPartyBalance && v.Kind != AccountingVoucherKind.Journal ? BalanceRows(d.PartyBalance) : null;
        // "Collected by" applies only to receipts and only when the profile shows it.
        var collectedBy = p.ShowCollectedBy && v.Kind == AccountingVoucherKind.Receipt ? v.CollectedBy : null;
        // The entered-by text comes from the voucher and is shown only when the profile turns on
        // entry details.
        var entered = p.ShowEntryDetails ? v.EnteredText() : null;
        // The middle block is drawn when there is a balance, a collector or an entry detail;
        // otherwise nothing sits between the table and the signatures.
        if (balance is not null || !string.IsNullOrWhiteSpace(collectedBy) || entered is not null)
        {
            sb.Append("<table class=\"plain keep\" style=\"margin-top:6px\"><tr><td style=\"width:52%;vertical-align:top\">");
            if (balance is not null)
            {
                sb.Append("<table style=\"border:1px solid #444\"><tr><td colspan=\"2\" class=\"c\" style=\"padding:3px 6px;font-weight:700;letter-spacing:.5px;background:#eef3f8\">BALANCE CONFIRMATION</td></tr>");
                // Balance parts become a two-column list; the last part is bold with a dashed rule
                // above it, marking it as the closing figure.
                for (int i = 0; i < balance.Count; i++)
                {
                    var last = i == balance.Count - 1;
                    sb.Append("<tr").Append(last ? " style=\"font-weight:700;border-top:1px dashed #444\"" : "").Append(">")
                      .Append("<td style=\"padding:1px 6px\">").Append(H(balance[i].Label)).Append("</td>")
                      .Append("<td class=\"r\" style=\"padding:1px 6px;white-space:nowrap\">").Append(H(balance[i].Amount)).Append("</td></tr>");
                }
                // When a balance box exists, the confirmation text and the party's signature go
                // inside it.
                if (confirm)
                    sb.Append("<tr><td colspan=\"2\" style=\"padding:3px 6px\"><div>").Append(H(p.ConfirmationText)).Append("</div><div style=\"height:28px\"></div>Signature of <b>").Append(H(party!)).Append("</b></td></tr>");
                sb.Append("</table>");
            }
            sb.Append("</td><td style=\"padding-left:12px;vertical-align:top\">");
            if (!string.IsNullOrWhiteSpace(collectedBy)) sb.Append("<div>Collected by : <b>").Append(H(collectedBy)).Append("</b></div>");
            if (entered is not null) sb.Append("<div class=\"muted\">Entered by : ").Append(H(entered)).Append("</div>");
            sb.Append("</td></tr></table>");
        }

        sb.Append("<table class=\"plain keep\" style=\"margin-top:18px\"><tr><td style=\"width:55%;vertical-align:bottom\">");
        // A confirmation not already drawn inside the balance box gets its own box here. Without
        // any confirmation, payments show "Receiver's signature" and receipts "Party's signature";
        // other kinds leave the space empty.
        if (!confirm || balance is null)
        {
            if (confirm)
                sb.Append("<div style=\"border:1px solid #444;padding:4px 6px\"><b>Party's confirmation</b><div>").Append(H(p.ConfirmationText))
                  .Append("</div><div class=\"sig\" style=\"height:30px\"></div>Signature of <b>").Append(H(party!)).Append("</b></div>");
            else if (v.Kind is AccountingVoucherKind.Payment or AccountingVoucherKind.Receipt)
                sb.Append("<div class=\"sig\"></div>").Append(v.Kind == AccountingVoucherKind.Payment ? "Receiver's signature" : "Party's signature");
        }
        sb.Append("</td><td class=\"c\" style=\"vertical-align:bottom\">");
        // The company signatory sits on the right of the same row, independent of the party side.
        if (p.ShowSignature) sb.Append("for <b>").Append(H(d.Company.Name)).Append("</b><div class=\"sig\"></div>Authorised Signatory");
        sb.Append("</td></tr></table>");
        if (!string.IsNullOrWhiteSpace(p.Footer)) sb.Append("<p class=\"c muted\">").Append(H(p.Footer)).Append("</p>");
        sb.Append("</div>");
        AppendAutoPrint(sb, p, autoPrint);
        sb.Append("</body></html>");
        return sb.ToString();
    }

    // Each balance part is "<label> ₹<amount>"; keep label and value apart
    // so they can sit in their own columns instead of running on one overflowing line.
    internal static List<(string Label, string Amount)>? BalanceRows(string? text)
    {
        // A blank balance text gives null, which callers read as "no balance box". "Opening
        // ₹1,000.00 · Closing ₹500.00 Dr" gives ("Opening", "₹1,000.00") and ("Closing", "₹500.00
        // Dr").
        if (string.IsNullOrWhiteSpace(text)) return null;
        var rows = new List<(string Label, string Amount)>();
        foreach (var p in text.Split(" · ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var sym = p.IndexOf('₹');
            // A part with no rupee sign, or one that starts with it, becomes a label with an empty
            // amount.
            rows.Add(sym > 0 ? (p[..sym].Trim(), p[sym..].Trim()) : (p, string.Empty));
        }
        return rows;
    }

    private static string VoucherText(PrintDocument d, AccountingVoucherModel v, PrintProfile p)
    {
        // Every line is laid out against the profile's column count; the helpers below centre,
        // right-align and wrap to that width.
        int w = p.Columns;
        var sb = new StringBuilder();
        string Ln(char c = '-') => new string(c, w);
        // Centring cuts the text to the width first, then pads the left with half the spare space:
        // "TOTAL" on 32 columns gets 13 spaces.
        string C(string s) { s = Cut(s, w); return new string(' ', Math.Max(0, (w - s.Length) / 2)) + s; }
        // RL keeps the right side whole where it can and trims the left to leave at least one
        // space. On 32 columns with an 8-character amount, the left side is cut to 23 characters.
        string RL(string left, string right)
        {
            right = Cut(right, w);
            left = Cut(left, Math.Max(0, w - right.Length - 1));
            return left + new string(' ', Math.Max(1, w - left.Length - right.Length)) + right;
        }
        void Indented(string text, string indent = "")
        {
            foreach (var line in Wrap(text, Math.Max(1, w - indent.Length)))
                sb.AppendLine(indent + line);
        }
        void Centered(string text)
        {
            foreach (var line in Wrap(text, w))
                sb.AppendLine(C(line));
        }

        // The company name is upper-cased and may wrap onto several centred lines.
        foreach (var l in Wrap(d.Company.Name.ToUpperInvariant(), w)) sb.AppendLine(C(l));
        foreach (var l in d.Company.AddressLines.Where(l => !string.IsNullOrWhiteSpace(l))) Centered(l);
        if (!string.IsNullOrWhiteSpace(d.Company.Phone)) sb.AppendLine(C("Ph: " + d.Company.Phone));
        sb.AppendLine(Ln('='));
        Centered((string.IsNullOrWhiteSpace(p.Title) ? v.Title : p.Title).ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(p.HeaderNote)) Centered(p.HeaderNote);
        // The voucher number goes left and a day-month-year date goes right, on one line.
        sb.AppendLine(RL("No: " + d.Number, d.Date.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)));
        sb.AppendLine(Ln('-'));
        void Bills(AccountingRow r)
        {
            // Each bill line is indented two spaces, with its amount on the right; the label and
            // reference are trimmed so a missing reference leaves no trailing space.
            foreach (var b in r.Bills) sb.AppendLine(RL("  " + (b.Label + " " + b.Reference).Trim(), M(b.Amount)));
            if (r.Note is not null) Indented(r.Note, "  ");
        }
        if (v.Kind == AccountingVoucherKind.Journal)
            foreach (var a in v.Accounts)
            {
                // Each journal line shows whichever side is positive; Dr or Cr follows the same
                // rule as the HTML voucher.
                sb.AppendLine(RL((a.Debit > 0 ? "Dr " : "Cr ") + a.Name, M(a.Debit > 0 ? a.Debit : a.Credit)));
                Bills(a);
            }
        else
        {
            sb.AppendLine("Account:");
            foreach (var a in v.Accounts) { sb.AppendLine(RL(a.Name, M(a.Amount))); Bills(a); }
            // The paying-through accounts and the cheque reference wrap at full width under the
            // account list.
            if (v.Through.Count > 0) Indented(v.ThroughLabel + ": " + string.Join(", ", v.Through.Select(t => t.Name)), "");
            if (v.Reference is not null) Indented("Ref/Chq: " + v.Reference, "");
        }
        sb.AppendLine(Ln('='));
        sb.AppendLine(RL("TOTAL", M(v.Total)));
        sb.AppendLine(Ln('='));
        Indented(d.AmountInWords, "");
        // Journals label the narration "Narration:"; other kinds say "On account of:".
        if (v.Narration is not null) Indented((v.Kind == AccountingVoucherKind.Journal ? "Narration: " : "On account of: ") + v.Narration, "");
        if (p.ShowPartyBalance && !string.IsNullOrWhiteSpace(d.PartyBalance))
        {
            sb.AppendLine(Ln('-'));
            // Each " · " separated balance part gets its own wrapped line, unlike the HTML form,
            // which splits label and amount into columns.
            foreach (var part in d.PartyBalance.Split(" · ", StringSplitOptions.RemoveEmptyEntries)) Indented(part, "");
        }
        var collectedBy = p.ShowCollectedBy && v.Kind == AccountingVoucherKind.Receipt ? v.CollectedBy : null;
        var entered = p.ShowEntryDetails ? v.EnteredText() : null;
        // A rule separates the collector and entry lines only when at least one is printed.
        if (!string.IsNullOrWhiteSpace(collectedBy) || entered is not null) sb.AppendLine(Ln('-'));
        if (!string.IsNullOrWhiteSpace(collectedBy)) Indented("Collected by: " + collectedBy.Trim(), "");
        if (entered is not null) Indented("Entered by: " + entered, "");
        // Non-journal vouchers can end with the confirmation text and a signature line; journals
        // never do.
        if (p.ShowPartyConfirmation && v.Kind != AccountingVoucherKind.Journal)
        {
            sb.AppendLine(Ln('-'));
            Indented(p.ConfirmationText, "");
            sb.AppendLine(); sb.AppendLine();
            // "Party's signature: " is 19 characters, so the underscores fill out the width: 13 on
            // 32 columns, never fewer than 4, and the line is then cut back to the width.
            sb.AppendLine(Cut("Party's signature: " + new string('_', Math.Max(4, w - 19)), w));
        }
        if (p.ShowSignature)
        {
            sb.AppendLine();
            // Thermal rolls get only a centred "for" line with no signatory caption; wider
            // stationery gets a right-aligned block at most 24 columns wide.
            if (p.IsThermal)
            {
                Centered("for " + d.Company.Name);
            }
            else
            {
                sb.AppendLine(new string(' ', Math.Max(0, w - Math.Min(w, 24))) + Cut("For " + d.Company.Name, Math.Min(w, 24)));
                sb.AppendLine();
                sb.AppendLine(new string(' ', Math.Max(0, w - 20)) + Cut("Authorised Signatory", Math.Min(w, 20)));
            }
        }
        if (!string.IsNullOrWhiteSpace(p.Footer)) Centered(p.Footer);
        return sb.ToString();
    }

    private static void AppendPartyConfirmation(StringBuilder sb, PrintDocument d, PrintProfile p, bool small)
    {
        // The confirmation box needs both the profile switch and a party, because it names the
        // party in the signature line.
        if (!p.ShowPartyConfirmation || d.Party is null) return;
        sb.Append("<table class=\"keep\" style=\"margin-top:4px;border-collapse:collapse;width:100%\"><tr><td style=\"border:1px solid #444;padding:4px 6px\">")
          .Append("<div><b>Party's confirmation</b> - ").Append(H(p.ConfirmationText)).Append("</div>");
        if (p.ShowPartyBalance && !string.IsNullOrWhiteSpace(d.PartyBalance))
            sb.Append("<div style=\"margin-top:2px\">").Append(H(d.PartyBalance)).Append("</div>");
        // The signature line sits lower on full-size paper (28 px) than on small paper (18 px),
        // leaving room to sign.
        sb.Append("<table style=\"width:100%;margin-top:").Append(small ? "18px" : "28px").Append("\"><tr>")
          .Append("<td style=\"border:0;width:45%\">Signature &amp; seal of <b>")
          .Append(H(d.Party.Name)).Append("</b></td>")
          .Append("<td style=\"border:0;width:30%\">Name: ________________</td><td style=\"border:0\">Date: ___________</td></tr></table>")
          .Append("</td></tr></table>");
    }

    /// <summary>UPI payment QR as an inline SVG, next to the bank details it pays into; nothing when no QR can be made.</summary>
    private static void AppendUpiQr(StringBuilder sb, PrintDocument d, PrintProfile p, string size)
    {
        // The payment link and its SVG come from UpiPayment. When no SVG results, the whole QR
        // block, caption included, is left out.
        var uri = UpiPayment.QrFor(d, p);
        var svg = UpiPayment.Svg(uri);
        if (svg is null) return;
        // The caption asks for the document total and repeats the UPI ID, next to a QR square of
        // the size the caller passes.
        sb.Append("<div class=\"keep\" style=\"display:flex;align-items:center;gap:8px;margin-top:4px\">")
          .Append("<div style=\"width:").Append(size).Append(";height:").Append(size).Append(";flex:none\">").Append(svg).Append("</div>")
          .Append("<div><b>Scan &amp; pay ₹").Append(M(d.Total)).Append("</b><div class=\"muted\">any UPI app · ").Append(H(d.Company.UpiId)).Append("</div></div></div>");
    }

    // -------------------------------------------------------------------- Receipt text / ESC-POS ---

    /// <summary>Plain receipt text - what goes to the clipboard and what a preview window shows.</summary>
    public static string Text(PrintDocument d, PrintProfile p)
    {
        // Without a QR the head and tail are joined as they are. With a QR, a centred "[ UPI QR
        // code ]" line stands where a printer would draw the image.
        var (head, qr, tail) = TextSections(d, p);
        if (qr is null) return head + tail;

        // Text is also what Bytes sends to non-thermal printers and what thermal printing falls
        // back to when no image can be made.
        int w = p.Columns;
        string Centre(string s) { s = Cut(s, w); return new string(' ', Math.Max(0, (w - s.Length) / 2)) + s; }
        return head + Centre("[ UPI QR code ]") + Environment.NewLine + tail;
    }

    /// <summary>
    /// The receipt text in three pieces - the head, the UPI payment link (carried beside the QR image,
    /// not as text), and the tail. A raster path replaces the middle piece with a rendered QR; the
    /// text path uses its own fallback for that position.
    /// </summary>
    public static (string Head, string? QrText, string Tail) TextSections(PrintDocument d, PrintProfile p)
    {
        // A voucher's text goes out whole as the head, with no QR and no tail.
        if (d.Voucher is { } voucher) return (VoucherText(d, voucher, p), null, string.Empty);
        int w = p.Columns;
        var sb = new StringBuilder();
        string Ln(char c = '-') => new string(c, w);
        string Centered(string s) { s = Cut(s, w); return new string(' ', Math.Max(0, (w - s.Length) / 2)) + s; }
        // Line works like RL in VoucherText but takes the width as an argument. The right side is
        // kept, the left is trimmed, and at least one space separates them.
        string Line(string left, string right, int width)
        {
            right = Cut(right, width);
            left = Cut(left, Math.Max(0, width - right.Length - 1));
            return left + new string(' ', Math.Max(1, width - left.Length - right.Length)) + right;
        }
        void Indented(string text, string indent)
        {
            foreach (var line in Wrap(text, Math.Max(1, w - indent.Length)))
                sb.AppendLine(indent + line);
        }
        void Block(string text)
        {
            foreach (var line in Wrap(text, w))
                sb.AppendLine(Centered(line));
        }

        // The header prints the upper-cased name, the address lines, GSTIN and phone, each centred
        // and wrapped to the roll.
        foreach (var l in Wrap(d.Company.Name.ToUpperInvariant(), w)) sb.AppendLine(Centered(l));
        foreach (var l in d.Company.AddressLines.Where(l => !string.IsNullOrWhiteSpace(l))) Block(l);
        if (!string.IsNullOrWhiteSpace(d.Company.Gstin)) sb.AppendLine(Centered("GSTIN: " + d.Company.Gstin));
        if (!string.IsNullOrWhiteSpace(d.Company.Phone)) sb.AppendLine(Centered("Ph: " + d.Company.Phone));
        sb.AppendLine(Ln('='));
        Block(string.IsNullOrWhiteSpace(p.Title) ? d.Title : p.Title);
        if (!string.IsNullOrWhiteSpace(p.HeaderNote)) Block(p.HeaderNote);
        var pos = d.Pos;
        // Point-of-sale bills show date and time, for example "05-03-2024 02:30 PM" style; other
        // documents show the date only.
        sb.AppendLine(Line("No: " + d.Number, pos?.Time is { } t
            ? t.ToString("dd-MM-yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)
            : d.Date.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture), w));
        if (pos is not null)
        {
            // Cashier and counter share one line when present, cut to the width.
            if (!string.IsNullOrWhiteSpace(pos.Cashier) || !string.IsNullOrWhiteSpace(pos.Counter))
                sb.AppendLine(Cut(string.Join("  ", new[] { pos.Cashier is { Length: > 0 } cashier ? "Cashier: " + cashier : null, pos.Counter is { Length: > 0 } counter ? "Counter: " + counter : null }.Where(x => x is not null)), w));
        }
        if (d.Party is not null)
        {
            Indented("To: " + d.Party.Name, "");
            if (!string.IsNullOrWhiteSpace(d.Party.Gstin)) sb.AppendLine(Cut("GSTIN: " + d.Party.Gstin, w));
            if (!string.IsNullOrWhiteSpace(d.Party.Phone)) sb.AppendLine(Cut("Ph: " + d.Party.Phone, w));
        }
        sb.AppendLine(Ln('-'));

        if (d.Items.Count > 0)
        {
            // qty/rate/amount columns; the item name gets the rest
            int colN = 11, colQ = w >= 80 ? 10 : 7, colR = w >= 48 ? 10 : 0;
            // The item name takes whatever width is left. At 48 columns: 48-11-7-10-3 = 17 for the
            // name. At 32 columns there is no rate column: 32-11-7-2 = 12. At 80 columns the name
            // gets 46.
            int colName = w - colN - colQ - colR - (colR > 0 ? 3 : 2);
            var header = Pad("Item", colName) + " " + PadL("Qty", colQ) + (colR > 0 ? " " + PadL("Rate", colR) : "") + " " + PadL("Amount", colN);
            sb.AppendLine(header);
            sb.AppendLine(Ln('-'));
            foreach (var it in d.Items)
            {
                // Long names wrap: the first part sits in the item row and the rest follow flush
                // left on their own lines. An empty name still yields one empty part, so the first
                // part always exists.
                var nameParts = Wrap(it.Name, colName).ToList();
                sb.AppendLine(Pad(nameParts[0], colName) + " " + PadL(Q(it.Quantity), colQ) + (colR > 0 ? " " + PadL(M(it.Rate), colR) : "") + " " + PadL(M(it.Amount), colN));
                foreach (var extra in nameParts.Skip(1)) sb.AppendLine(extra);
                // Narrow rolls have no rate column, so the rate goes on its own line as "@
                // 12.50/kg".
                if (colR == 0) sb.AppendLine("  @ " + M(it.Rate) + (it.Unit is null ? "" : "/" + it.Unit));
                // HSN, GST rate and discount are gathered into one indented detail line, each only
                // when the profile or the item calls for it.
                var detail = new List<string>();
                if (p.ShowHsn && !string.IsNullOrWhiteSpace(it.Hsn)) detail.Add("HSN " + it.Hsn);
                if (p.ShowTaxColumns && it.GstPercent is { } gp && gp > 0) detail.Add("GST " + gp.ToString("0.##", In) + "%");
                if (it.DiscountPercent is { } dp && dp > 0) detail.Add("Disc " + dp.ToString("0.##", In) + "%");
                if (detail.Count > 0) Indented(string.Join("  ", detail), "  ");
                if (p.ShowItemDescription && !string.IsNullOrWhiteSpace(it.Note)) Indented(it.Note.Trim(), "  ");
            }
            sb.AppendLine(Ln('-'));
            // A point-of-sale discount prints as a negative line before the tax breakup.
            if (pos is not null && pos.Discount > 0) sb.AppendLine(Line("Discount", "-" + M(pos.Discount), w));
            // With the rate-table style and at least one rate row, the receipt shows the GST
            // table. Otherwise the breakup falls back to taxable value and labelled tax lines.
            if (p.ShowTaxBreakup && p.TaxSummaryStyle == TaxSummaryStyle.RateTable
                && RateSummary(d) is { Count: > 0 } rates)
            {
                foreach (var row in RateTableLines(rates, w))
                    sb.AppendLine(row);
                sb.AppendLine(Ln('-'));
            }
            else if (p.ShowTaxBreakup)
            {
                sb.AppendLine(Line("Taxable value", M(d.Taxable), w));
                foreach (var (label, amt) in d.Taxes) sb.AppendLine(Line(label, M(amt), w));
            }
            // Round-off appears whenever it is non-zero, even when the tax breakup is hidden.
            if (d.RoundOff != 0) sb.AppendLine(Line("Round off", M(d.RoundOff), w));
        }
        else
        {
            // Ledger-only documents list each particular with its debit or credit marked Dr or Cr;
            // a row with zero debit shows its credit.
            foreach (var l in d.Ledgers) sb.AppendLine(Line(l.Particular, l.Debit != 0 ? M(l.Debit) + " Dr" : M(l.Credit) + " Cr", w));
        }
        sb.AppendLine(Ln('='));
        sb.AppendLine(Line("TOTAL", M(d.Total), w));
        sb.AppendLine(Ln('='));
        // The tender breakup lists each payment mode. Cash received and change are added only when
        // cash was handed over.
        if (pos is not null && pos.Payments.Count > 0 && p.ShowTenderBreakup)
        {
            foreach (var (mode, amt) in pos.Payments) sb.AppendLine(Line(mode, M(amt), w));
            if (pos.CashReceived > 0) { sb.AppendLine(Line("Cash received", M(pos.CashReceived), w)); sb.AppendLine(Line("Change", M(pos.Change), w)); }
            sb.AppendLine(Ln('-'));
        }
        Indented(d.AmountInWords, "");
        // The party balance prints one part per line, and only when there is a party.
        if (d.Party is not null && p.ShowPartyBalance && !string.IsNullOrWhiteSpace(d.PartyBalance))
        {
            foreach (var part in d.PartyBalance.Split(" · ", StringSplitOptions.RemoveEmptyEntries)) Indented(part, "");
            sb.AppendLine(Ln('-'));
        }
        if (!string.IsNullOrWhiteSpace(d.Narration)) Indented(d.Narration, "");
        if (p.ShowBankDetails && !string.IsNullOrWhiteSpace(d.Company.BankAccount))
        {
            // The bank line joins name and branch by commas, dropping blanks; account number and
            // IFSC follow on the next line.
            Indented("Bank: " + string.Join(", ", new[] { d.Company.BankName, d.Company.BankBranch }.Where(x => !string.IsNullOrWhiteSpace(x))), "");
            Indented("A/c " + d.Company.BankAccount + (string.IsNullOrWhiteSpace(d.Company.BankIfsc) ? "" : "  IFSC " + d.Company.BankIfsc), "");
        }
        if (p.ShowUpi && !string.IsNullOrWhiteSpace(d.Company.UpiId)) Indented("UPI: " + d.Company.UpiId.Trim(), "");
        // Only thermal profiles ask for a UPI payment link; others never split the text around a
        // QR.
        var qrText = p.IsThermal ? UpiPayment.QrFor(d, p) : null;
        string? qrBelow = null;
        if (qrText is not null)
        {
            // The QR goes between the head and the tail: the printer draws it as an image,
            // text output puts a placeholder line there.
            sb.AppendLine(Centered("Scan & pay Rs " + M(d.Total)));
            // Everything so far, caption included, becomes the head. The builder is cleared so the
            // rest collects into the tail after the QR.
            qrBelow = sb.ToString();
            sb.Clear();
        }
        if (!string.IsNullOrWhiteSpace(p.Terms)) Indented(p.Terms, "");
        if (!string.IsNullOrWhiteSpace(d.Declaration)) Indented(d.Declaration, "");
        if (!string.IsNullOrWhiteSpace(d.Jurisdiction)) Indented("Subject to " + d.Jurisdiction + " jurisdiction.", "");
        if (p.ShowPartyConfirmation && d.Party is not null)
        {
            sb.AppendLine(Ln('-'));
            Indented(p.ConfirmationText, "");
            sb.AppendLine(); sb.AppendLine();
            // The customer signature line fills to the width after its 22-character label, like
            // the voucher's party signature.
            sb.AppendLine(Cut("Customer's signature: " + new string('_', Math.Max(4, w - 22)), w));
            sb.AppendLine(Cut("Name & date: " + new string('_', Math.Max(4, w - 13)), w));
        }
        // The company signatory is left off thermal receipts.
        if (p.ShowSignature && !p.IsThermal)
        {
            sb.AppendLine();
            sb.AppendLine(new string(' ', Math.Max(0, w - Math.Min(w, 24))) + Cut("For " + d.Company.Name, Math.Min(w, 24)));
            sb.AppendLine();
            sb.AppendLine(new string(' ', Math.Max(0, w - 20)) + Cut("Authorised Signatory", Math.Min(w, 20)));
        }
        if (!string.IsNullOrWhiteSpace(p.Footer)) Block(p.Footer);
        // Without a QR the whole text is the head and the tail is empty, the same shape as the
        // voucher case.
        return qrBelow is not null
            ? (qrBelow, qrText, sb.ToString())
            : (sb.ToString(), null, string.Empty);
    }

    /// <summary>Raw bytes for the printer: ESC/POS setup + cut + cash-drawer pulse for receipt rolls, plain text for continuous stationery.</summary>
    public static byte[] Bytes(PrintDocument d, PrintProfile p)
    {
        // The printers take plain ASCII: the rupee sign is spelled out, anything else non-ASCII becomes '?'.
        static byte[] Ascii(string s)
        {
            // The rupee sign becomes "Rs." before the ASCII mapping; any other character above 127
            // becomes '?', so "café" prints as "caf?".
            s = s.Replace("₹", "Rs.");
            return Encoding.ASCII.GetBytes(new string(s.Select(q => q < 128 ? q : '?').ToArray()));
        }
        // Copies are held between 1 and 5, the same as the HTML auto-print.
        int copies = Math.Clamp(p.Copies, 1, 5);
        using var ms = new MemoryStream();
        if (p.IsThermal)
        {
            var (head, qr, tail) = TextSections(d, p);
            // The roll width in dots (384 for the 58 mm layout, 576 for the others) decides how
            // large the QR modules can be drawn. A null image means the QR text could not be
            // encoded.
            var img = qr is not null ? QrRaster(qr, p.Layout == PrintLayout.Thermal58 ? 384 : 576) : null;
            // without an image the whole text, placeholder included, goes in one piece
            var headBytes = Ascii(img is null && qr is not null ? Text(d, p) : head);
            var tailBytes = img is null && qr is not null ? Array.Empty<byte>() : Ascii(tail);
            for (int i = 0; i < copies; i++)
            {
                ms.Write([0x1B, 0x40]);                   // ESC @ - reset
                ms.Write(headBytes);
                // ESC a 1 centres the image, and ESC a 0 after the line feed returns to left
                // alignment for the tail.
                if (img is not null) { ms.Write([0x1B, 0x61, 1]); ms.Write(img); ms.Write([0x0A, 0x1B, 0x61, 0]); }
                ms.Write(tailBytes);
                ms.Write([0x0A, 0x0A, 0x0A, 0x0A]);        // feed past the cutter
                if (p.CutPaper) ms.Write([0x1D, 0x56, 0x42, 0x00]); // GS V - cut
                // The drawer is kicked only once, however many copies print.
                if (p.OpenDrawer && i == 0) ms.Write([0x1B, 0x70, 0x00, 0x19, 0xFA]); // ESC p - kick drawer on first copy
            }
            return ms.ToArray();
        }
        // Non-thermal printers get plain text followed by a form feed after each copy, so every
        // copy starts on a new sheet.
        var text = Ascii(Text(d, p));
        for (int i = 0; i < copies; i++) { ms.Write(text); ms.WriteByte(0x0C); }
        return ms.ToArray();
    }

    /// <summary>UPI QR as ESC/POS bitmap commands (GS v 0, normal scale) sized to the printer's printable width.</summary>
    public static byte[]? QrRaster(string text, int paperDots)
    {
        QrCode qr;
        // Medium error correction is used for the printed QR. Text too long to encode returns
        // null, which Bytes treats as "print the placeholder instead".
        try { qr = QrCode.EncodeText(text, QrEcc.Medium, -1); }
        catch (ArgumentException) { return null; }   // text too long for a version-40 code
        // A two-module border is drawn around the code on each side.
        int quiet = 2;
        int modules = qr.Size + quiet * 2;
        // The scale aims for about half the roll width, held to 3 to 7 dots a module. A 25-module
        // code is 29 with the border: 384/2/29 gives scale 6 and side 174; on 576 dots, 288/29 = 9
        // is held to 7, giving side 203.
        int scale = Math.Clamp(paperDots / 2 / modules, 3, 7);
        int side = modules * scale;
        // Each dot row is packed eight dots to a byte, rounded up: side 174 needs 22 bytes a row.
        int bytesPerRow = (side + 7) / 8;

        using var ms = new MemoryStream();
        // GS v 0 with normal scale, then the row width in bytes and the height in dots, each as
        // low byte then high byte.
        ms.Write([0x1D, 0x76, 0x30, 0x00,
            (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8),
            (byte)(side & 0xFF), (byte)(side >> 8)]);
        var row = new byte[bytesPerRow];
        for (int y = 0; y < side; y++)
        {
            Array.Clear(row);
            // Dot coordinates are divided by the scale and shifted by the border to get module
            // coordinates; inside the border they are negative.
            int my = y / scale - quiet;
            for (int x = 0; x < side; x++)
            {
                int mx = x / scale - quiet;
                // The leftmost dot of each group of eight is the byte's highest bit, so dot x sets
                // bit 0x80 >> (x mod 8).
                if (qr[mx, my]) row[x >> 3] |= (byte)(0x80 >> (x & 7));
            }
            ms.Write(row);
        }
        return ms.ToArray();
    }

    /// <summary>Self-contained HTML for the receipt preview - sections render as text, the UPI QR is an image.</summary>
    public static string TextPreviewHtml(string title, IReadOnlyList<(PrintDocument Doc, PrintProfile Profile)> bills, int columns)
    {
        // Each bill becomes one roll: the head as preformatted text, then the QR as an SVG or a
        // placeholder line, then the tail if any.
        var sb = new StringBuilder();
        foreach (var (doc, profile) in bills)
        {
            var (head, qr, tail) = TextSections(doc, profile);
            sb.Append("<div class=\"roll\">").Append("<pre>").Append(H(head)).Append("</pre>");
            if (qr is not null)
            {
                var svg = UpiPayment.Svg(qr);
                if (svg is not null) sb.Append("<div class=\"qr\">").Append(svg).Append("</div>");
                else sb.Append("<pre>").Append(H(Center("[ UPI QR code ]", profile.Columns))).Append("</pre>");
            }
            if (tail.Length > 0) sb.Append("<pre>").Append(H(tail)).Append("</pre>");
            sb.Append("</div>");
        }
        return TextPreviewPage(title, sb.ToString(), columns);
    }

    /// <summary>Preview of a single block of plain text.</summary>
    public static string TextPreviewHtml(string title, string text, int columns) =>
        TextPreviewPage(title, "<div class=\"roll\"><pre>" + H(text) + "</pre></div>", columns);

    /// <summary>
    /// The font size makes one full line fill the roll. It takes the viewport width less 72 px of
    /// body and roll padding, divides by the column count (at least 20), then by 0.6. For a 1032 px
    /// window and 48 columns: 960/48/0.6 = 33.3 px.
    /// </summary>
    private static string TextPreviewPage(string title, string body, int columns) =>
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + H(title) + "</title><style>" +
        "html,body{margin:0;background:#e5e7eb}body{padding:16px}" +
        ".roll{box-sizing:border-box;width:100%;background:#fff;padding:16px 20px;box-shadow:0 2px 10px rgba(0,0,0,.18);margin-bottom:16px}" +
        // size the type so a full line fits exactly the roll width (monospace glyph ≈ 0.6em)
        "pre{margin:0;font-family:Consolas,'Courier New',monospace;white-space:pre;overflow:hidden;line-height:1.25;" +
        $"font-size:calc((100vw - 72px) / {Math.Max(20, columns)} / 0.6)}}" +
        ".qr{width:40%;margin:6px auto}.qr svg{display:block;width:100%;height:auto}</style></head><body>" +
        body + "</body></html>";

    private static string Center(string s, int w) { s = Cut(s, w); return new string(' ', Math.Max(0, (w - s.Length) / 2)) + s; }
    /// <summary>
    /// A zero or negative width gives an empty string rather than an out-of-range slice.
    /// </summary>
    private static string Cut(string s, int w) => s.Length > w ? s[..Math.Max(0, w)] : s;
    /// <summary>
    /// Pad and PadL first cut to the width, so a column never grows past it: Pad("Description", 5)
    /// gives "Descr".
    /// </summary>
    private static string Pad(string s, int w) => Cut(s, w).PadRight(w);
    private static string PadL(string s, int w) => Cut(s, w).PadLeft(w);

    public static IEnumerable<string> Wrap(string text, int width)
    {
        // A zero or negative width returns the text unwrapped, as a single line.
        if (width <= 0) { yield return text; yield break; }
        // Each newline starts a new paragraph and carriage returns are dropped. An empty paragraph
        // still yields one empty line, so blank lines in notes survive.
        foreach (var para in (text ?? string.Empty).Replace("\r", "").Split('\n'))
        {
            var line = new StringBuilder();
            foreach (var wordRaw in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var word = wordRaw;
                // A word longer than the line is cut into full-width pieces. At width 5,
                // "abcdefghij xy" wraps to "abcde", "fghij", "xy".
                while (word.Length > width) // hard-break a word longer than the line
                {
                    if (line.Length > 0) { yield return line.ToString(); line.Clear(); }
                    yield return word[..width];
                    word = word[width..];
                }
                // A word goes on the current line only if the line plus a space plus the word
                // fits; otherwise the line is emitted first.
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    yield return line.ToString();
                    line.Clear();
                }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            yield return line.ToString();
        }
    }

    // ------------------------------------------------------------------ Amount in words (Indian) ---

    /// <summary>Amount in words for the tax invoice, e.g. "INR Five Thousand Eight Hundred Only".</summary>
    public static string InrInWords(decimal amount)
    {
        // The sign is dropped and the amount rounded to paise, half away from zero. 5800.5 gives
        // "INR Five Thousand Eight Hundred and Fifty paise Only", and 0 gives "INR Zero Only".
        amount = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        long rupees = (long)Math.Floor(amount);
        int paise = (int)Math.Round((amount - rupees) * 100, MidpointRounding.AwayFromZero);
        return "INR "
            + (rupees == 0 ? "Zero" : Words(rupees))
            + (paise > 0 ? " and " + Words(paise) + " paise" : string.Empty) + " Only";
    }

    /// <summary>
    /// Same arithmetic as InrInWords, but it starts with "Rupees" and capitalises "Paise".
    /// </summary>
    public static string AmountInWords(decimal amount)
    {
        amount = Math.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        long rupees = (long)Math.Floor(amount);
        int paise = (int)Math.Round((amount - rupees) * 100, MidpointRounding.AwayFromZero);
        var s = rupees == 0 ? "Zero" : Words(rupees);
        return "Rupees " + s + (paise > 0 ? " and " + Words(paise) + " Paise" : "") + " Only";
    }

    /// <summary>
    /// Index 0 is empty so that exact hundreds and thousands add nothing; the Trim calls in Words
    /// then remove the leftover space.
    /// </summary>
    private static readonly string[] Ones = { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
    private static readonly string[] Tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

    /// <summary>
    /// Indian grouping by recursion: Words(123456) is Words(1) + " Lakh " + Words(23456), giving
    /// "One Lakh Twenty Three Thousand Four Hundred Fifty Six". Anything from ten million up
    /// recurses on crores, so very large amounts read as multiple crores.
    /// </summary>
    private static string Words(long n) => n switch
    {
        < 20 => Ones[n],
        < 100 => (Tens[n / 10] + " " + Ones[n % 10]).Trim(),
        < 1000 => (Ones[n / 100] + " Hundred " + Words(n % 100)).Trim(),
        < 100_000 => (Words(n / 1000) + " Thousand " + Words(n % 1000)).Trim(),
        < 10_000_000 => (Words(n / 100_000) + " Lakh " + Words(n % 100_000)).Trim(),
        _ => (Words(n / 10_000_000) + " Crore " + Words(n % 10_000_000)).Trim()
    };

    // ----------------------------------------------------------------------- HSN summary ---

    /// <summary>One row of the HSN/SAC tax summary: the taxable value and each tax component for one HSN code and rate.</summary>
    public sealed record HsnTaxLine(string Hsn, decimal Rate, decimal Taxable, decimal Central, decimal State, decimal Integrated)
    {
        /// <summary>
        /// The total tax is simply the three components added, whichever of them are zero.
        /// </summary>
        public decimal TotalTax => Central + State + Integrated;
    }

    /// <summary>
    /// GST summary by HSN code and rate over the item lines, ordered by code then rate. Differences of up to a
    /// rupee per component against the tax the document actually posted are put on the largest row.
    /// </summary>
    public static IReadOnlyList<HsnTaxLine> HsnSummary(PrintDocument d)
    {
        // The split is decided by tax labels alone: any label containing "IGST" makes every row
        // inter-state.
        bool interState = d.Taxes.Any(t => t.Item1.Contains("IGST", StringComparison.OrdinalIgnoreCase));
        // Lines with no GST rate and no HSN are left out. Lines are grouped by trimmed HSN, where
        // null counts as "", together with rate, so one HSN at two rates gives two rows.
        var lines = d.Items
            .Where(i => i.GstPercent.GetValueOrDefault() > 0 || !string.IsNullOrWhiteSpace(i.Hsn))
            .GroupBy(i => (Hsn: (i.Hsn ?? string.Empty).Trim(), Rate: i.GstPercent.GetValueOrDefault()))
            .Select(g =>
            {
                decimal taxable = g.Sum(i => i.Amount);
                // Tax is worked out on each group's summed taxable value, not per item, then
                // rounded half away from zero.
                decimal tax = Math.Round(taxable * g.Key.Rate / 100, 2, MidpointRounding.AwayFromZero);
                if (interState)
                    return new HsnTaxLine(g.Key.Hsn, g.Key.Rate, taxable, 0, 0, tax);
                // CGST takes the rounded half and SGST the rest, so the pair always adds back to
                // the tax: 54.01 splits into 27.01 and 27.00.
                decimal half = Math.Round(tax / 2, 2, MidpointRounding.AwayFromZero);
                return new HsnTaxLine(g.Key.Hsn, g.Key.Rate, taxable, half, tax - half, 0);
            })
            .OrderBy(l => l.Hsn, StringComparer.Ordinal)
            .ThenBy(l => l.Rate)
            .ToList();
        if (lines.Count == 0) return lines;
        // Posted adds up the document's tax amounts whose labels contain any of the given words,
        // ignoring case.
        decimal Posted(string[] words) => d.Taxes
            .Where(t => words.Any(w => t.Item1.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Sum(t => t.Item2);
        decimal central = Posted(["CGST"]);
        decimal stateTax = Posted(["SGST", "UTGST"]);
        decimal integrated = Posted(["IGST"]);
        // The row with the largest taxable value takes any rounding difference.
        int largest = lines.IndexOf(lines.MaxBy(l => l.Taxable)!);
        var top = lines[largest];
        // The difference is counted only for components actually posted; a component with nothing
        // posted gets no adjustment.
        decimal centralShort = central != 0 ? central - lines.Sum(l => l.Central) : 0;
        decimal stateShort = stateTax != 0 ? stateTax - lines.Sum(l => l.State) : 0;
        decimal integratedShort = integrated != 0 ? integrated - lines.Sum(l => l.Integrated) : 0;
        // The adjustment is applied only when all three differences are within one rupee. A larger
        // gap leaves the computed rows as they are.
        if (Math.Abs(centralShort) <= 1 && Math.Abs(stateShort) <= 1 && Math.Abs(integratedShort) <= 1)
            lines[largest] = top with
            {
                Central = top.Central + centralShort,
                State = top.State + stateShort,
                Integrated = top.Integrated + integratedShort
            };
        return lines;
    }

    /// <summary>
    /// GST summary by rate for the receipt's rate table: one row per distinct rate, split into CGST/SGST or IGST.
    /// A rounding difference of up to a rupee against the posted GST goes on the row with the largest base;
    /// posted cess is shared out over the rows by base.
    /// </summary>
    public static IReadOnlyList<RateTaxLine> RateSummary(PrintDocument d)
    {
        // A document without items has no rate table, and the receipt falls back to the plain tax
        // lines.
        if (d.Items.Count == 0) return Array.Empty<RateTaxLine>();
        bool interState = d.Taxes.Any(t => t.Item1.Contains("IGST", StringComparison.OrdinalIgnoreCase));
        // Unlike the HSN summary, every item counts here, 0% ones included, giving one row per
        // distinct rate in ascending order.
        var byRate = d.Items.GroupBy(i => i.GstPercent.GetValueOrDefault())
            .OrderBy(g => g.Key)
            .Select(g => (Rate: g.Key, Base: g.Sum(i => i.Amount),
                Tax: Math.Round(g.Sum(i => i.Amount) * g.Key / 100, 2, MidpointRounding.AwayFromZero)))
            .ToList();
        decimal Posted(string[] words) => d.Taxes
            .Where(t => words.Any(w => t.Item1.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Sum(t => t.Item2);
        // All posted CGST, SGST, UTGST and IGST amounts are compared with the computed total. Cess
        // is kept apart and shared out below.
        decimal gst = Posted(["CGST", "SGST", "UTGST", "IGST"]);
        decimal cess = Posted(["CESS"]);
        decimal shortfall = gst - byRate.Sum(g => g.Tax);
        // A difference of up to one rupee goes onto the row with the largest base, so the table's
        // tax matches what was posted.
        if (gst != 0 && Math.Abs(shortfall) <= 1)
        {
            int i = byRate.IndexOf(byRate.MaxBy(g => g.Base));
            byRate[i] = (byRate[i].Rate, byRate[i].Base, byRate[i].Tax + shortfall);
        }
        decimal totalBase = byRate.Sum(g => g.Base);
        decimal cessLeft = cess;
        var lines = new List<RateTaxLine>();
        for (int i = 0; i < byRate.Count; i++)
        {
            var (rate, baseAmount, tax) = byRate[i];
            // Cess is shared by base and rounded, and the last row takes what is left, so the
            // shares add up exactly. For 10.00 over bases 100 and 300, the first row gets 2.50 and
            // the last 7.50.
            decimal rowCess = i == byRate.Count - 1
                ? cessLeft
                : totalBase == 0 ? 0 : Math.Round(cess * baseAmount / totalBase, 2, MidpointRounding.AwayFromZero);
            // The running remainder is reduced row by row, so the final row absorbs any rounding
            // from the earlier shares.
            cessLeft -= rowCess;
            lines.Add(new RateTaxLine(
                rate,
                interState ? 0 : rate / 2,
                interState ? 0 : rate / 2,
                interState ? rate : 0,
                baseAmount == 0 ? 0 : Math.Round(rowCess * 100 / baseAmount, 2, MidpointRounding.AwayFromZero),
                baseAmount,
                tax + rowCess));
        }
        return lines;
    }

    /// <summary>One row of the receipt's GST rate table: the component rates, the cess rate, the taxable base and the tax.</summary>
    public sealed record RateTaxLine(decimal Rate, decimal CentralRate, decimal StateRate, decimal IntegratedRate,
        decimal CessRate, decimal Base, decimal Tax);

    /// <summary>
    /// The receipt rate table rows: IGST% or CGST% SGST%, CESS% where there is room or cess, then BASE AMT and
    /// TAX AMT, each line cut to the roll width.
    /// </summary>
    public static IReadOnlyList<string> RateTableLines(IReadOnlyList<RateTaxLine> rates, int width)
    {
        // The IGST-only layout is used when some row has IGST and no row has a CGST rate;
        // otherwise both CGST and SGST columns are shown.
        var integratedOnly = rates.Any(r => r.IntegratedRate > 0) && rates.All(r => r.CentralRate == 0);
        // The cess column is always shown on rolls of 40 columns or more; narrower rolls show it
        // only when some row has cess.
        bool cess = width >= 40 || rates.Any(r => r.CessRate > 0);

        string Row(string[] cells, int[] widths) =>
            string.Join(" ", cells.Select((c, i) => PadL(c, widths[i])));

        int pct = width >= 40 ? 6 : 5;
        int columns = (integratedOnly ? 1 : 2) + (cess ? 1 : 0);
        // The two money columns share what the rate columns leave. At 48 columns with 3 rate
        // columns of 6: (48-21-1)/2 = 13 each, so the row fills exactly 48. The minimum is 6.
        int money = Math.Max(6, (width - columns * (pct + 1) - 1) / 2);

        string P(decimal v) => PadL(v.ToString("0.00", In), pct);
        string A(decimal v) => PadL(v.ToString("0.00", In), money);

        var head = new List<string>();
        var widths = new List<int>();
        if (integratedOnly)
        {
            head.Add("IGST%"); widths.Add(pct);
        }
        else
        {
            head.Add("CGST%"); widths.Add(pct);
            head.Add("SGST%"); widths.Add(pct);
        }
        if (cess)
        {
            head.Add("CESS%"); widths.Add(pct);
        }
        head.Add("BASE AMT"); widths.Add(money);
        head.Add("TAX AMT"); widths.Add(money);

        // Every line, head included, is cut to the roll width, so an over-wide table is clipped
        // rather than wrapped.
        var lines = new List<string> { Cut(Row(head.ToArray(), widths.ToArray()), width) };
        foreach (var r in rates)
        {
            var cells = new List<string>();
            if (integratedOnly)
            {
                cells.Add(P(r.IntegratedRate));
            }
            else
            {
                cells.Add(P(r.CentralRate));
                cells.Add(P(r.StateRate));
            }
            if (cess) cells.Add(P(r.CessRate));
            cells.Add(A(r.Base));
            cells.Add(A(r.Tax));
            lines.Add(Cut(Row(cells.ToArray(), widths.ToArray()), width));
        }
        return lines;
    }
}
