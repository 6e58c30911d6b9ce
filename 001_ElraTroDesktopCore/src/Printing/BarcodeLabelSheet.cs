/*
 * Turns item label data, a label design and sheet geometry into one HTML document that tiles
 * labels with CSS Grid. BarcodeSheetLayout.Parse reads the sheet geometry from an optional JSON
 * options bag. LabelHtml builds the inner markup of a single label from a BarcodeLabelData and a
 * BarcodeLabelDesign. Html writes the page CSS from the design and the layout, then repeats each
 * label's markup once per requested copy. Preview mode adds on-screen page framing and outlines
 * around the same label markup.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Sheet geometry for barcode-label printing. The labels must tile an A4 (or any continuous-feed)
/// page; they are emitted as HTML+CSS Grid instead of hand-positioned boxes.
/// </summary>
public sealed record BarcodeSheetLayout
{
    /// <summary>
    /// Defaults with PageHeightMm give an A4 portrait sheet of 210 by 297 mm.
    /// </summary>
    public decimal PageWidthMm { get; init; } = 210;

    /// <summary>0 = continuous/roll feed: the page height is left to grow with the content.</summary>
    public decimal PageHeightMm { get; init; } = 297;

    public int LabelsPerRow { get; init; } = 3;
    public decimal MarginMm { get; init; } = 8;
    public decimal GapMm { get; init; } = 3;

    /// <summary>
    /// Each field is read on its own. A missing, unparsable or out-of-range value keeps its default
    /// rather than being clamped. For example, labelsPerRow 25 stays 3, and pageHeightMm 0 is
    /// accepted as continuous feed.
    /// </summary>
    public static BarcodeSheetLayout Parse(string? json)
    {
        // The defaults instance is returned as-is on unreadable JSON and also supplies every
        // per-field fallback.
        var d = new BarcodeSheetLayout();
        if (!BarcodeJson.TryRead(json, out var root))
            return d;
        return d with
        {
            PageWidthMm = BarcodeJson.Number(root, "pageWidthMm", d.PageWidthMm, min: 20, max: 1000),
            PageHeightMm = BarcodeJson.Number(root, "pageHeightMm", d.PageHeightMm, min: 0, max: 2000),
            LabelsPerRow = (int)BarcodeJson.Number(root, "labelsPerRow", d.LabelsPerRow, min: 1, max: 20),
            MarginMm = BarcodeJson.Number(root, "marginMm", d.MarginMm, min: 0, max: 50),
            GapMm = BarcodeJson.Number(root, "gapMm", d.GapMm, min: 0, max: 50),
        };
    }

    /// <summary>Width a single row of labels occupies, margins included.</summary>
    public decimal RowWidthMm(BarcodeLabelDesign label) =>
        LabelsPerRow * label.LabelWidthMm + (LabelsPerRow - 1) * GapMm + 2 * MarginMm;
}

/// <summary>
/// Null optional values leave their line off the label. The date fields are printed exactly as
/// given, with no date formatting.
/// </summary>
public sealed record BarcodeLabelData(
    string Code,
    string ItemName,
    decimal? Price,
    string? UnitSymbol,
    string CompanyName,
    decimal? Mrp = null,
    decimal? RateInclTax = null,
    string? ManufacturingDate = null,
    string? ExpiryDate = null,
    int? ExpiresInDays = null);

/// <summary>
/// Renders labels to printable HTML. Pure: the same string feeds printing and the preview.
/// </summary>
public static class BarcodeLabelSheet
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, so the CSS stays valid under
    /// comma-decimal cultures. The format drops trailing zeros: 8 gives "8mm" and 12.5 gives
    /// "12.5mm".
    /// </summary>
    private static string Mm(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "mm";
    private static string Pt(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "pt";

    // en-IN groups digits in lakh/crore.
    private static string Money(decimal v) => "₹" + v.ToString("#,##0.##", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// All caller-supplied text passes through here before reaching the HTML, and null becomes an
    /// empty string.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>One physical label, HTML-encoded, sized in millimetres.</summary>
    public static string LabelHtml(BarcodeLabelData data, BarcodeLabelDesign d)
    {
        var sb = new System.Text.StringBuilder();
        // Secondary lines use 85% of the design font size, so 10pt gives "8.5pt".
        var small = Pt(d.FontSizePt * 0.85m);

        // Only data:image URLs are embedded, so any other logo value is ignored. The logo's max
        // height is 28% of the label height but never below 6 mm: a 30 mm label gives 8.4 mm.
        if (d.ShowLogo && !string.IsNullOrWhiteSpace(d.LogoDataUrl) &&
            d.LogoDataUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            sb.Append($"<img class=\"logo\" src=\"{E(d.LogoDataUrl)}\" style=\"max-height:{Mm(Math.Max(6m, d.LabelHeightMm * 0.28m))}\" alt=\"\">");
        }
        if (d.ShowCompanyName)
            sb.Append($"<div class=\"line strong\">{E(data.CompanyName)}</div>");
        if (d.ShowItemName)
            sb.Append($"<div class=\"line\">{E(data.ItemName)}</div>");

        // Barcode region: a QR code is sized from the label's short side.
        if (d.Symbology == "QR")
        {
            // The side is 55% of the shorter label edge: a 50×25 mm label gives a 13.75 mm square.
            var qrSize = Math.Min(d.LabelWidthMm, d.LabelHeightMm) * 0.55m;
            var qr = QrCode.EncodeText(data.Code, QrEcc.Medium).ToSvg(1);
            sb.Append($"<div class=\"qr\" style=\"width:{Mm(qrSize)};height:{Mm(qrSize)}\">{qr}</div>");
        }
        else
        {
            // A null result from Modules sends the code to the text-only branch below, so the
            // label still shows the code.
            var bars = LinearBarcode.Modules(data.Code, d.Symbology);
            if (bars is not null)
            {
                // Bars take 32% of the label height with a 4 mm floor: a 25 mm label gives 8 mm.
                var barH = Math.Max(4m, d.LabelHeightMm * 0.32m);
                // For EAN13 the printed digits come from Ean13Digits, falling back to the raw code
                // when that returns null.
                var digits = d.Symbology == "EAN13" ? LinearBarcode.Ean13Digits(data.Code) ?? data.Code : data.Code;
                sb.Append($"<div class=\"code\" style=\"height:{Mm(barH)}\">{LinearBarcode.Svg(bars, "bars")}</div>");
                sb.Append($"<div class=\"digits\">{E(digits)}</div>");
            }
            else
            {
                sb.Append($"<div class=\"digits\">{E(data.Code)}</div>");
            }
        }

        // Price, unit, MRP and tax-inclusive rate share one line, joined by non-breaking spaces.
        // The unit suffix attaches to the price, or stands alone when the price is hidden or null.
        var parts = new List<string>();
        if (d.ShowPrice && data.Price is { } price)
            parts.Add("<b>" + Money(price) + "</b>" + (d.ShowUnit && !string.IsNullOrWhiteSpace(data.UnitSymbol)
                ? "<span class=\"muted\">/" + E(data.UnitSymbol) + "</span>" : string.Empty));
        else if (d.ShowUnit && !string.IsNullOrWhiteSpace(data.UnitSymbol))
            parts.Add("<span class=\"muted\">/" + E(data.UnitSymbol) + "</span>");
        if (d.ShowMrp && data.Mrp is { } mrp)
            parts.Add("MRP " + Money(mrp));
        if (d.ShowRateInclTax && data.RateInclTax is { } incl)
            parts.Add("Incl. Tax " + Money(incl));
        // The line is omitted entirely when no part applies.
        if (parts.Count > 0)
            sb.Append($"<div class=\"line\">{string.Join(" &nbsp;", parts)}</div>");

        if (d.ShowManufacturingDate && !string.IsNullOrWhiteSpace(data.ManufacturingDate))
            sb.Append($"<div class=\"line muted\" style=\"font-size:{small}\">Mfg: {E(data.ManufacturingDate)}</div>");
        if (d.ShowExpiryDate && !string.IsNullOrWhiteSpace(data.ExpiryDate))
            sb.Append($"<div class=\"line muted\" style=\"font-size:{small}\">Exp: {E(data.ExpiryDate)}</div>");
        if (d.ShowExpiresInDays && data.ExpiresInDays is { } days)
            sb.Append($"<div class=\"line muted\" style=\"font-size:{small}\">Expires in {days} days</div>");
        // CustomTextLine comes from the design, so the same text appears on every label.
        if (!string.IsNullOrWhiteSpace(d.CustomTextLine))
            sb.Append($"<div class=\"line\" style=\"font-size:{small};font-style:italic\">{E(d.CustomTextLine)}</div>");

        return sb.ToString();
    }

    /// <summary>
    /// Full print document. <paramref name="labels"/> pairs each label with how many copies to print;
    /// the grid places them left→right then down and never splits a label across pages.
    /// </summary>
    public static string Html(IEnumerable<(BarcodeLabelData data, int copies)> labels,
        BarcodeLabelDesign design, BarcodeSheetLayout sheet, bool preview = false)
    {
        // A page height of 0 becomes "auto", letting a continuous-feed page grow with the content.
        var page = sheet.PageHeightMm > 0 ? Mm(sheet.PageHeightMm) : "auto";
        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Barcode labels</title><style>");
        // The @page margin only takes effect in print; preview mode reproduces it as padding on
        // .page.
        sb.Append($"@page{{size:{Mm(sheet.PageWidthMm)} {page};margin:{Mm(sheet.MarginMm)}}}");
        sb.Append("html,body{margin:0;padding:0;font-family:Arial,Helvetica,sans-serif;color:#000}");
        sb.Append($".sheet{{display:grid;grid-template-columns:repeat({sheet.LabelsPerRow},{Mm(design.LabelWidthMm)});gap:{Mm(sheet.GapMm)};align-content:start}}");
        sb.Append($".label{{width:{Mm(design.LabelWidthMm)};height:{Mm(design.LabelHeightMm)};box-sizing:border-box;padding:0.6mm 1mm;overflow:hidden;");
        // break-inside:avoid keeps each label whole at page breaks. overflow:hidden clips content
        // taller than the label.
        sb.Append($"display:flex;flex-direction:column;align-items:center;justify-content:center;gap:0.3mm;break-inside:avoid;page-break-inside:avoid;font-size:{Pt(design.FontSizePt)};line-height:1.1;text-align:center}}");
        sb.Append(".line{max-width:100%;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}.strong{font-weight:700}.muted{color:#444}");
        sb.Append(".code{width:100%}.code svg{width:100%;height:100%;display:block}.digits{font-family:Consolas,'Courier New',monospace;font-size:0.9em;letter-spacing:0.5px}");
        sb.Append(".qr svg{width:100%;height:100%;display:block}.logo{max-width:80%;object-fit:contain}");
        // Preview draws a white page box of the sheet width on a grey background, and outlines
        // each label with a dashed border.
        if (preview)
        {
            sb.Append($"body{{background:#e5e7eb;padding:12px}}.page{{background:#fff;width:{Mm(sheet.PageWidthMm)};box-sizing:border-box;padding:{Mm(sheet.MarginMm)};margin:0 auto;box-shadow:0 2px 10px rgba(0,0,0,.18)");
            if (sheet.PageHeightMm > 0) sb.Append($";min-height:{Mm(sheet.PageHeightMm)}");
            sb.Append("}.label{outline:1px dashed #bbb}");
        }
        sb.Append("</style></head><body><div class=\"page\"><div class=\"sheet\">");
        foreach (var (data, copies) in labels)
        {
            // Label markup is built once per entry and reused for every copy. A zero or negative
            // copy count emits nothing.
            var inner = LabelHtml(data, design);
            for (var i = 0; i < Math.Max(0, copies); i++)
                sb.Append("<div class=\"label\">").Append(inner).Append("</div>");
        }
        sb.Append("</div></div></body></html>");
        return sb.ToString();
    }
}
