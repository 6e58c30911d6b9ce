using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Each "Printing &gt; Label Layouts" profile becomes a BarcodeLabel layout
/// document, sized and framed from its config, so the designer opens it as an
/// editable page:
/// header band (logo / company / item) + code + detail band (price / text line)
///  - label size and barcode/QR symbology come from the profile config, and the
/// "Printing &gt; Printers" profile flagged default supplies the label gap.
/// </summary>
public static class BarcodeLabelConversion
{
    /// <summary>
    /// Reads a number stored as a JSON number or as an invariant-culture numeric string; absent
    /// keys, other kinds and unparsable strings return the fallback.
    /// </summary>
    private static decimal D(JsonObject o, string key, decimal fallback)
    {
        if (o[key] is not JsonValue v)
            return fallback;
        if (v.TryGetValue<decimal>(out var d))
            return d;
        if (v.TryGetValue<double>(out var dbl))
            return (decimal)dbl;
        return v.TryGetValue<string>(out var s)
               && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var p)
            ? p
            : fallback;
    }

    private static bool B(JsonObject o, string key, bool fallback)
        => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    private static string? S(JsonObject o, string key)
        => o[key] is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;

    /// <summary>
    /// Blank, unparsable or non-object JSON all become an empty object, so every setting then takes
    /// its default instead of throwing.
    /// </summary>
    private static JsonObject Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            return JsonNode.Parse(json) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Printable layout (PageSetup at sheet level, single Label band) built from
    /// the profile's label config: X/Y positioned field/text/barcode/qr elements
    /// in band-relative mm, cell sized LabelWidthMm x LabelHeightMm, MRP / rate
    /// incl. tax / price on the footer row, the custom text line and the
    /// unit/mfg/expiry detail line above it. <paramref name="sheetConfigJson"/> maps
    /// the company's default Printing &gt; Printers profile (its label gap/margins
    /// become the page); without it the page defaults to one label per row.
    /// </summary>
    public static PrintLayoutDefinition ToLayout(string? labelConfigJson, string? sheetConfigJson)
    {
        var src = Parse(labelConfigJson);
        var w = Math.Clamp(D(src, "labelWidthMm", 50m), 10m, 200m);
        var h = Math.Clamp(D(src, "labelHeightMm", 25m), 8m, 200m);
        var font = Math.Clamp(D(src, "fontSizePt", 8m), 4m, 24m);
        var sym = (S(src, "symbology") ?? "CODE128").ToUpperInvariant();
        // 0.42 is the mm height per point of font; at the default 8 pt the price row is 3.4 mm
        // (3.36 rounded away from zero).
        var priceSize = Math.Round(font * 0.42m, 1, MidpointRounding.AwayFromZero);
        // The detail font is 1.5 pt smaller but never under 4 pt; at 8 pt that gives 6.5 * 0.42 =
        // 2.73, so 2.7 mm.
        var detailSize = Math.Round(Math.Max(4m, font - 1.5m) * 0.42m, 1, MidpointRounding.AwayFromZero);

        var header = new List<LayoutElement>();
        var bottom = new List<(LayoutElement El, decimal Grow)>();
        var left = w - 2m; // 1mm margins each side
        const decimal pad = 0.6m;
        var top = pad;
        string? logo = B(src, "showLogo", false) && S(src, "logoDataUrl") is { Length: > 0 } url ? url : null;
        if (logo != null)
            header.Add(new LayoutElement
            {
                Type = "image",
                X = 1m,
                Y = pad,
                W = Math.Min(10m, w / 4),
                H = Math.Min(priceSize * 2, h / 4),
                ImageData = logo,
            });
        if (B(src, "showCompanyName", false))
        {
            header.Add(Field("Company.Name", 1m, top, left, detailSize,
                Math.Max(4m, font - 1.5m), false, "center"));
            top += detailSize;
        }
        if (B(src, "showItemName", true))
        {
            header.Add(Field("Item.Name", 1m, top, left, priceSize, font, true, "center"));
            top += priceSize;
        }
        // A logo pushes the code band below it.
        if (logo != null && top < Math.Min(priceSize * 2, h / 4) + 0.6m)
            top = Math.Min(priceSize * 2, h / 4) + 0.6m;

        // Reserve foot rows from the bottom up
        var footer = new List<(string FooterText, bool footerBold)>();
        if (B(src, "showMrp", false)) footer.Add(("MRP ₹{Item.MRP:0.00}", false));
        if (B(src, "showRateInclTax", false)) footer.Add(("Incl. GST ₹{Item.RateInclTax:0.00}", false));
        if (B(src, "showPrice", true)) footer.Add(("₹{Item.Rate:0.00}", true));

        var detail = new List<string>();
        if (B(src, "showUnit", false)) detail.Add("Unit: {Item.Unit}");
        if (B(src, "showManufacturingDate", false)) detail.Add("Mfg {Item.MfgDate:dd-MM-yyyy}");
        if (B(src, "showExpiryDate", false) || B(src, "showExpiresInDays", false))
            detail.Add("Exp {Item.ExpDate:dd-MM-yyyy}");

        var brief = S(src, "customTextLine")?.Trim();
        // Foot rows are stacked upward from 0.4 mm above the label's bottom edge, each one
        // lowering yNext by its own height before it is placed.
        var yNext = h - 0.4m;
        // The custom text is placed first, so it always ends up as the lowest row, with the detail
        // line and then the price row above it.
        if (!string.IsNullOrEmpty(brief))
        {
            yNext -= detailSize;
            bottom.Add((Text(brief, 1m, yNext, left, detailSize,
                Math.Max(4m, font - 1.5m), false, "center"), detailSize));
        }
        if (detail.Count > 0)
        {
            yNext -= detailSize;
            bottom.Add((Text(string.Join("  ", detail), 1m, yNext, left, detailSize,
                Math.Max(4m, font - 1.5m), false, "center"), detailSize));
        }

        // Footer row: one column per toggled price, aligned left / centre / right.
        if (footer.Count > 0)
        {
            // The price row is 0.2 mm taller than the price text so the bold price keeps clear of
            // the detail row below it.
            yNext -= priceSize + 0.2m;
            // The 48 mm usable width of a 50 mm label split over three prices gives 16 mm columns;
            // Text rounds each to 2 decimals.
            var colw = left / footer.Count;
            for (var c = 0; c < footer.Count; c++)
            {
                // With one price it is centred; with two or more the first hugs the left, the last
                // the right, and any middle one is centred.
                var align = footer.Count == 1 ? "center"
                    : c == 0 ? "left"
                    : c == footer.Count - 1 ? "right"
                    : "center";
                bottom.Add((Text(footer[c].FooterText, 1m + c * colw, yNext, colw,
                    priceSize + 0.2m, font, footer[c].footerBold, align), priceSize));
            }
        }

        // The code band fills the space left between the header and the foot rows.
        var symSpace = Math.Max(4m, yNext - top - 0.4m);
        LayoutElement code;
        if (sym == "QR")
        {
            // A QR code stays square, limited by the free height and the usable width, and is
            // centred across the label.
            var qr = Math.Min(symSpace, left);
            code = new LayoutElement
            {
                Type = "qrcode",
                X = Math.Round((w - qr) / 2m, 1, MidpointRounding.AwayFromZero),
                Y = top + 0.2m,
                W = qr,
                H = qr,
                Field = "Item.Barcode",
            };
        }
        else
        {
            code = new LayoutElement
            {
                Type = "barcode",
                X = 2m,
                Y = top + 0.2m,
                W = w - 4m,
                H = symSpace,
                Field = "Item.Barcode",
                Symbology = sym == "EAN13" ? "ean13" : "code128",
                ShowBarcodeText = true,
                FontSizePt = Math.Max(4m, font - 2m),
            };
        }

        var band = new LayoutBand { Kind = "label", HeightMm = h };
        band.Elements.AddRange(header);
        band.Elements.Add(code);
        // Elements go in as header, code, then foot rows; the foot rows keep their bottom-up build
        // order.
        band.Elements.AddRange(bottom.Select(b => b.El));

        // Page = label stock x repeat
        var ps = Parse(sheetConfigJson);
        // A missing printer profile means a single label per row with no margin or gap; a present
        // but empty or unreadable config still takes this branch, and its keys then fall to their
        // defaults.
        var labelsPerRow = sheetConfigJson == null ? 1 : Math.Clamp((int)D(ps, "labelsPerRow", 1m), 1, 20);
        var margin = sheetConfigJson == null ? 0m : Math.Clamp(D(ps, "marginMm", 0m), 0m, 50m);
        var gap = sheetConfigJson == null ? 0m : Math.Clamp(D(ps, "gapMm", 0m), 0m, 50m);
        var pageW = sheetConfigJson == null
            ? w
            : Math.Max(D(ps, "pageWidthMm", w), labelsPerRow * w + (labelsPerRow - 1) * gap + margin * 2);
        var pageH = sheetConfigJson == null ? 0m : Math.Max(0m, D(ps, "pageHeightMm", 0m));
        // Rows per page count one extra gap, as the last row has none: 100 mm high, 0 margin, 2 mm
        // gap, 25 mm labels gives floor(102 / 27) = 3. A zero height means one row.
        var down = pageH > 0m
            ? Math.Max(1, (int)Math.Floor((pageH - margin * 2 + gap) / (h + gap)))
            : 1;

        return new PrintLayoutDefinition
        {
            Page = new PageSetup
            {
                WidthMm = pageW,
                HeightMm = pageH,
                MarginTopMm = margin,
                MarginBottomMm = margin,
                MarginLeftMm = margin,
                MarginRightMm = margin,
                FontSizePt = font,
                LabelWidthMm = w,
                LabelHeightMm = h,
                Across = labelsPerRow,
                Down = down,
                GapXMm = gap,
                GapYMm = gap,
            },
            Bands = [band],
        };
    }

    private static LayoutElement Field(string field, decimal x, decimal y, decimal w, decimal h,
        decimal size, bool bold, string align) => new()
        {
            Type = "field",
            X = x,
            Y = y,
            W = w,
            H = h,
            Field = field,
            FontSizePt = size,
            Bold = bold,
            Align = align,
            Wrap = false,
        };

    private static LayoutElement Text(string text, decimal x, decimal y, decimal w, decimal h,
        decimal size, bool bold, string align) => new()
        {
            Type = "text",
            X = Math.Round(x, 2, MidpointRounding.AwayFromZero),
            Y = Math.Round(y, 2, MidpointRounding.AwayFromZero),
            W = Math.Round(w, 2, MidpointRounding.AwayFromZero),
            H = h,
            Text = text,
            FontSizePt = size,
            Bold = bold,
            Align = align,
            Wrap = false,
        };

    /// <summary>
    /// Creates a BarcodeLabel layout for every "Printing &gt; Label Layouts" profile
    /// of the company, under a name not yet used by its BarcodeLabel layouts. The
    /// layout of the default profile becomes the company default when no other
    /// BarcodeLabel layout is flagged default. Returns the names added.
    /// </summary>
    public static async Task<List<string>> ConvertCompanyAsync(
        IApplicationDbContext db,
        Guid companyId,
        CancellationToken ct)
    {
        // Default profiles sort first, so the default one claims its preferred name before the
        // others get numbered variants.
        var profiles = await db.BarcodeLabelProfiles
            .Where(p => p.CompanyId == companyId)
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name)
            .ToListAsync(ct);
        if (profiles.Count == 0)
            return [];

        // The default "Printing > Printers" profile supplies the physical sheet:
        // its label gap and margins become the page gap and margins.
        var printers = await db.BarcodePrinterProfiles
            .Where(p => p.CompanyId == companyId)
            .ToListAsync(ct);
        // With no printer flagged default, the first one by name supplies the sheet; with none at
        // all every label gets a one-across page.
        var sheet = printers.FirstOrDefault(p => p.IsDefault) ?? printers.OrderBy(p => p.Name).FirstOrDefault();

        var existing = await db.PrintLayouts
            .Where(l => l.CompanyId == companyId && l.Kind == "BarcodeLabel")
            .ToListAsync(ct);
        var usedNames = existing.Select(l => l.Name).ToList();
        // A layout is treated as the default when its DefaultFor text contains BarcodeLabel in any
        // casing.
        var hasDefault = existing.Any(l =>
            (l.DefaultFor ?? string.Empty).Contains("BarcodeLabel",
                StringComparison.OrdinalIgnoreCase));

        var added = new List<string>();
        foreach (var profile in profiles)
        {
            var name = DesignerSaveRules.NextFreeName(profile.Name, usedNames, 120);
            var definition = ToLayout(profile.ConfigJson, sheet?.ConfigJson);
            var layoutJson = PrintLayoutRules.CheckedLayout(definition.ToJson(), "BarcodeLabel").ToJson();

            var layoutRow = new PrintLayout(companyId, name, "BarcodeLabel", layoutJson);
            // Only one new layout can become default, and none when an existing BarcodeLabel
            // layout already is.
            if (profile.IsDefault && !hasDefault)
            {
                layoutRow.SetDefaultFor(new[] { "BarcodeLabel" });
                hasDefault = true;
            }

            db.PrintLayouts.Add(layoutRow);
            // Each new name is recorded so later profiles with the same name get a different free
            // name.
            usedNames.Add(name);
            added.Add(name);
        }

        // All layouts are saved together in one call after the loop.
        await db.SaveChangesAsync(ct);
        return added;
    }
}
