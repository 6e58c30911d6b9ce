/*
 * Turns label data and a design into preview values: shown texts, bar modules for linear
 * symbologies, and millimetre and point sizes converted to 96-per-inch pixels.
 */
using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.App.ViewModels;

public sealed class GeneratedLabelPreview
{
    /// <summary>
    /// 96 pixels per inch over 25.4 mm per inch gives about 3.78 px per mm.
    /// </summary>
    private const double PxPerMm = 96d / 25.4;

    public bool[]? Modules { get; init; }            // null for QR
    public string ItemName { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public string PriceText { get; init; } = string.Empty;
    public string CompanyName { get; init; } = string.Empty;
    public bool HasBars => Modules is { Length: > 0 };
    public double WidthPx { get; init; }
    public double HeightPx { get; init; }
    public double BarsHeightPx { get; init; }
    public double FontSize { get; init; }

    public static GeneratedLabelPreview Create(BarcodeLabelData data, BarcodeLabelDesign design)
    {
        // Hidden texts become empty strings. A 50 mm wide label gives about 189 px. Bars take 32%
        // of the height but at least 4 mm, so a 10 mm label gets 4 mm, about 15 px. A 12 pt font
        // becomes 16 px.
        var r = new GeneratedLabelPreview
        {
            ItemName = design.ShowItemName ? data.ItemName : string.Empty,
            CompanyName = design.ShowCompanyName ? data.CompanyName : string.Empty,
            PriceText = PriceLine(data, design),
            Barcode = design.Symbology == "EAN13"
                ? LinearBarcode.Ean13Digits(data.Code) ?? data.Code
                : data.Code,
            Modules = design.Symbology == "QR"
                ? null
                : LinearBarcode.Modules(data.Code, design.Symbology),
            WidthPx = (double)design.LabelWidthMm * PxPerMm,
            HeightPx = (double)design.LabelHeightMm * PxPerMm,
            BarsHeightPx = (double)Math.Max(4m, design.LabelHeightMm * 0.32m) * PxPerMm,
            FontSize = (double)design.FontSizePt * 96 / 72,
        };
        return r;
    }

    /// <summary>
    /// The unit is appended to the price, or shown alone when the price is hidden or null. Parts
    /// join with two spaces, so price 250 and unit kg give "₹250/kg", and nothing shown gives an
    /// empty string.
    /// </summary>
    public static string PriceLine(BarcodeLabelData d, BarcodeLabelDesign design)
    {
        var parts = new List<string>();
        if (design.ShowPrice && d.Price is { } p)
            parts.Add($"₹{p:#,##0.##}" + (design.ShowUnit && !string.IsNullOrWhiteSpace(d.UnitSymbol) ? "/" + d.UnitSymbol : string.Empty));
        else if (design.ShowUnit && !string.IsNullOrWhiteSpace(d.UnitSymbol))
            parts.Add("/" + d.UnitSymbol);
        if (design.ShowMrp && d.Mrp is { } m)
            parts.Add($"MRP ₹{m:#,##0.##}");
        if (design.ShowRateInclTax && d.RateInclTax is { } t)
            parts.Add($"Incl. Tax ₹{t:#,##0.##}");
        return string.Join("  ", parts);
    }
}
