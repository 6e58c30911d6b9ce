/*
 * Writes the HTML for a print: a head holding the page size and shared CSS classes, then one
 * absolutely positioned div per layout element. Head sizes the @page rule from the paper width and
 * the page height it is given, which is never taken below 10 mm, and sets the body font from the
 * page setup. Elements then override that font inline. AppendElement branches on the element's
 * type: lines, boxes, images, barcodes and QR codes each write their own markup and return, while
 * text, field and formula elements fall through to a shared text path. Colours, fonts and images
 * go through the Color, Font and SafeImage filters, and printed values through H, before they
 * reach the markup.
 */
using System.Globalization;
using System.Text;
using BranoRel.Application.Features.Designer.Expressions;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>The renderer's HTML output: the page head and each element.</summary>
public static partial class PrintLayoutRenderer
{
    // ── The rest of a page ──────────────────────────────────────────────────────────
    private static StringBuilder Head(string title, PageSetup p, decimal pageHeightMm, PrintLayoutDefinition layout,
        bool labelSheet = false) =>
        new StringBuilder(16 * 1024)
            .Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(H(title)).Append("</title><style>")
            .Append(CultureInfo.InvariantCulture,
                $"@page{{size:{Mm(p.WidthMm)} {Mm(Math.Max(10, pageHeightMm))};margin:0}}")
            .Append("html,body{margin:0;padding:0;background:#fff;-webkit-print-color-adjust:exact;print-color-adjust:exact}")
            .Append(CultureInfo.InvariantCulture,
                $"body{{font-family:{Font(p.FontFamily)};font-size:{p.FontSizePt.ToString("0.##", CultureInfo.InvariantCulture)}pt;color:#000}}")
            .Append(".pg{position:relative;overflow:hidden;page-break-after:always;break-after:page;margin:0 auto;background:#fff}")
            .Append(".pg:last-child{page-break-after:auto;break-after:auto}")
            .Append(".band{position:absolute;overflow:visible}.band.lbl{overflow:hidden}.zebra{background:#f3f4f6}")
            .Append(".el{position:absolute;box-sizing:border-box;overflow:hidden;line-height:1.2;display:flex;flex-direction:column}")
            .Append(".el>span{display:block;width:100%}.nw>span{white-space:nowrap}.ww>span{white-space:pre-wrap;word-break:break-word}")
            .Append(".bc svg{display:block;width:100%;flex:1 1 auto;min-height:0}.bc span{text-align:center;font-size:0.85em;letter-spacing:0.08em}")
            .Append(".qr svg{width:100%;height:100%}.img img{width:100%;height:100%;object-fit:contain}")
            .Append("@media screen{body{background:#e5e7eb;padding:12px 0}.pg{box-shadow:0 1px 6px rgba(0,0,0,.25);margin-bottom:12px}}")
            .Append("</style></head><body>");

    /// <summary>
    /// Positions come from the element in millimetres, shifted right by offsetX. offsetX is the
    /// page's left margin in documents and 0 inside a label cell. grownBy is how much taller the
    /// row holding the element was laid out than its band.
    /// </summary>
    private static void AppendElement(StringBuilder sb, LayoutElement el, IDesignerScope scope, PageSetup p, string? companyLogo,
        decimal offsetX, decimal grownBy)
    {
        // A hidden element writes nothing at all, not even an empty div.
        if (!Visible(el.VisibleWhen, scope)) return;
        decimal x = offsetX + el.X;
        var style = new StringBuilder();
        style.Append(CultureInfo.InvariantCulture, $"left:{Mm(x)};top:{Mm(el.Y)};width:{Mm(el.W)};");
        // Only text-like elements and boxes stretch with a grown row, so a ruled cell still
        // reaches the row's bottom. A negative growth is ignored. Example: an H of 6 mm in a row
        // grown by 3.5 mm prints 9.5 mm tall.
        decimal height = el.Type is ElementTypes.Text or ElementTypes.Field or ElementTypes.Formula or ElementTypes.Box
            ? el.H + Math.Max(0m, grownBy) : el.H;
        style.Append(CultureInfo.InvariantCulture, $"height:{Mm(height)};");

        switch (el.Type)
        {
            case ElementTypes.Line:
            {
                // A line is drawn as a single border on a zero-size div. If it is wider than tall,
                // or square, it becomes a horizontal top border; otherwise it becomes a vertical
                // left border.
                bool horizontal = el.W >= el.H;
                string line = el.LineStyle is "dashed" or "dotted" ? el.LineStyle! : "solid";
                string lineColor = Color(el.Color) ?? "#000";
                // A width of zero or less falls back to 0.75 pt, and anything over 10 pt is cut to
                // 10 pt, so 12 becomes 10.
                decimal pt = el.LinePt <= 0 ? 0.75m : Math.Min(el.LinePt, 10m);
                // The generic left/top/width/height is discarded because one of the two dimensions
                // must be zero for the border to form the line.
                style.Clear();
                style.Append(horizontal
                    ? $"left:{Mm(x)};top:{Mm(el.Y)};width:{Mm(el.W)};height:0;border-top:{pt.ToString("0.##", Inv)}pt {line} {lineColor};"
                    : $"left:{Mm(x)};top:{Mm(el.Y)};width:0;height:{Mm(el.H)};border-left:{pt.ToString("0.##", Inv)}pt {line} {lineColor};");
                sb.Append("<div class=\"el\" style=\"").Append(style).Append("\"></div>");
                return;
            }
            case ElementTypes.Box:
            {
                // The frame width prefers BorderPt, then LinePt, then 0.75 pt; for example,
                // BorderPt 0 and LinePt 1.5 gives 1.5 pt. The colour likewise prefers BorderColor,
                // then Color, then black.
                decimal newPt = el.BorderPt > 0 ? el.BorderPt : el.LinePt > 0 ? el.LinePt : 0.75m;
                style.Append(CultureInfo.InvariantCulture,
                    $"border:{Math.Min(newPt, 10m).ToString("0.##", Inv)}pt {(el.LineStyle is "dashed" or "dotted" ? el.LineStyle : "solid")} {Color(el.BorderColor) ?? Color(el.Color) ?? "#000"};");
                var bg = Color(el.Background);
                if (bg is not null) style.Append("background:").Append(bg).Append(';');
                sb.Append("<div class=\"el\" style=\"").Append(style).Append("\"></div>");
                return;
            }
            case ElementTypes.Image:
            {
                // The marker value company-logo is swapped for the logo passed in by the caller,
                // which may be null.
                string? src = el.ImageData == "company-logo" ? companyLogo : el.ImageData;
                // Anything that does not pass as a data: image URI prints nothing.
                if (SafeImage(src) is not { } safe) return;
                sb.Append("<div class=\"el img\" style=\"").Append(style).Append("\"><img alt=\"\" src=\"")
                  .Append(safe).Append("\"></div>");
                return;
            }
            case ElementTypes.Barcode:
            {
                // Barcode text is trimmed. Blank text prints nothing, and so does text the chosen
                // symbology cannot turn into modules (a null result).
                string text = CodeValue(el, scope)?.Trim() ?? string.Empty;
                if (text.Length == 0) return;
                var modules = Barcodes.LinearBarcode.Modules(text, el.Symbology);
                if (modules is null) return;
                AppendBorder(style, el);
                sb.Append("<div class=\"el bc\" style=\"").Append(style).Append(TextStyle(el, p)).Append("\">")
                  .Append(Barcodes.LinearBarcode.Svg(modules, "bars"));
                // The human-readable line under the bars is the same trimmed text, HTML-encoded.
                if (el.ShowBarcodeText) sb.Append("<span>").Append(H(text)).Append("</span>");
                sb.Append("</div>");
                return;
            }
            case ElementTypes.QrCode:
            {
                string text = CodeValue(el, scope) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text)) return;
                string svg;
                try
                {
                    // Text past 1200 characters is cut to its first 1200 before encoding at medium
                    // error correction.
                    svg = Barcodes.QrCode.EncodeText(text.Length > 1200 ? text[..1200] : text, Barcodes.QrEcc.Medium).ToSvg(2);
                }
                catch (Exception) { return; }   // cannot be encoded — print nothing, not an exception
                sb.Append("<div class=\"el qr\" style=\"").Append(style).Append("\">").Append(svg).Append("</div>");
                return;
            }
        }

        // Text, field and formula elements reach this point, as does any type not handled above;
        // Value returns an empty string for those other types.
        string content = Value(el, scope);
        // HideWhenZero blanks the text but keeps the div, so the border and background still
        // print.
        if (el.HideWhenZero && IsZero(el, scope)) content = string.Empty;
        AppendBorder(style, el);
        string? bg2 = Color(el.Background);
        if (bg2 is not null) style.Append("background:").Append(bg2).Append(';');
        style.Append(TextStyle(el, p));
        // The div is a column flexbox, so justify-content sets the vertical position: middle
        // centres, bottom pushes to the end, and anything else stays at the top.
        style.Append("justify-content:").Append(el.VAlign switch { "middle" => "center", "bottom" => "flex-end", _ => "flex-start", }).Append(';');
        // The ww class wraps the text and keeps its line breaks. The nw class keeps the value on
        // one line, clipped by the div's hidden overflow.
        sb.Append("<div class=\"el ").Append(el.Wrap ? "ww" : "nw").Append("\" style=\"").Append(style)
          .Append("\"><span>").Append(H(content)).Append("</span></div>");
    }

    /// <summary>
    /// Adds per-side borders to a text-like or barcode element. Without a positive BorderPt nothing
    /// is added, not even the padding.
    /// </summary>
    private static void AppendBorder(StringBuilder style, LayoutElement el)
    {
        if (el.BorderPt <= 0) return;
        // Sides are the single letters t, b, l and r, in any order and case; blank means all four.
        // For example, TB gives top and bottom borders only.
        var sides = string.IsNullOrWhiteSpace(el.BorderSides) ? "tlbr" : el.BorderSides.ToLowerInvariant();
        string b = Math.Min(el.BorderPt, 10m).ToString("0.##", Inv) + "pt solid " + (Color(el.BorderColor) ?? "#000");
        if (sides.Contains('t')) style.Append("border-top:").Append(b).Append(';');
        if (sides.Contains('b')) style.Append("border-bottom:").Append(b).Append(';');
        if (sides.Contains('l')) style.Append("border-left:").Append(b).Append(';');
        if (sides.Contains('r')) style.Append("border-right:").Append(b).Append(';');
        // The small horizontal padding is added only when a border is drawn, and it keeps the text
        // off the rule.
        style.Append("padding:0 0.6mm;");
    }

    private static string TextStyle(LayoutElement el, PageSetup p)
    {
        var sb = new StringBuilder();
        // A size outside 3 - 96 pt is ignored, and the element then inherits the body size from
        // the page setup.
        if (el.FontSizePt is { } size && size >= 3 && size <= 96)
            sb.Append(CultureInfo.InvariantCulture, $"font-size:{size.ToString("0.##", Inv)}pt;");
        if (!string.IsNullOrWhiteSpace(el.FontFamily)) sb.Append("font-family:").Append(Font(el.FontFamily)).Append(';');
        if (el.Bold)      sb.Append("font-weight:700;");
        if (el.Italic)    sb.Append("font-style:italic;");
        if (el.Underline) sb.Append("text-decoration:underline;");
        var c = Color(el.Color);
        if (c is not null) sb.Append("color:").Append(c).Append(';');
        // Any alignment other than center or right, including null, prints left.
        sb.Append("text-align:").Append(el.Align is "center" or "right" ? el.Align : "left").Append(';');
        return sb.ToString();
    }
}
