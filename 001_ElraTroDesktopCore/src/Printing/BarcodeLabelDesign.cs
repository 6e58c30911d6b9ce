/*
 * Reads a barcode label template from JSON into an immutable design record. It starts from the
 * defaults and replaces fields from camel-cased keys through the BarcodeJson helpers. Each numeric
 * and flag field passes its current default as the fallback. Numbers also get lower and upper
 * bounds, and the symbology is limited to three names. If the JSON cannot be read, the defaults
 * come back unchanged.
 */
using System.Text.Json;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Barcode label template — the label's field toggles, symbology, size, font
/// and custom line. The JSON keys are the contract and never rename.
/// </summary>
public sealed record BarcodeLabelDesign
{
    /// <summary>Millimetres.</summary>
    public decimal LabelWidthMm { get; init; } = 50;
    /// <summary>
    /// Defaults give a 50 × 25 mm label.
    /// </summary>
    public decimal LabelHeightMm { get; init; } = 25;

    /// <summary>
    /// Parse keeps this default unless the JSON names CODE128, EAN13 or QR.
    /// </summary>
    public string Symbology { get; init; } = "CODE128";

    public bool ShowItemName { get; init; } = true;
    public bool ShowPrice { get; init; } = true;
    public bool ShowCompanyName { get; init; }
    public bool ShowUnit { get; init; }
    /// <summary>
    /// Parse passes bounds of 4 to 30 points for this value.
    /// </summary>
    public decimal FontSizePt { get; init; } = 8;

    public bool ShowMrp { get; init; }
    /// <summary>"Rate (Incl. Tax)".</summary>
    public bool ShowRateInclTax { get; init; }
    public bool ShowManufacturingDate { get; init; }
    public bool ShowExpiryDate { get; init; }
    public bool ShowExpiresInDays { get; init; }
    public bool ShowLogo { get; init; }
    /// <summary>Logo as a data URL.</summary>
    public string? LogoDataUrl { get; init; }

    /// <summary>
    /// After Parse this is never null, because a missing key falls back to an empty string.
    /// </summary>
    public string CustomTextLine { get; init; } = string.Empty;

    public static BarcodeLabelDesign Parse(string? json)
    {
        var d = new BarcodeLabelDesign();
        // Unreadable JSON returns the defaults as they are.
        if (!BarcodeJson.TryRead(json, out var r))
        {
            return d;
        }
        // Width is given bounds of 10 to 300 and height 8 to 300, each falling back to its
        // default.
        d = d with { LabelWidthMm = BarcodeJson.Number(r, "labelWidthMm", d.LabelWidthMm, 10, 300), LabelHeightMm = BarcodeJson.Number(r, "labelHeightMm", d.LabelHeightMm, 8, 300) };
        var sym = BarcodeJson.Text(r, "symbology");
        // The match ignores case and stores the name in uppercase, so "qr" becomes "QR". "EAN8" or
        // a missing key keeps "CODE128".
        d = d with { Symbology = sym is not null && sym.ToUpperInvariant() is "CODE128" or "EAN13" or "QR" ? sym.ToUpperInvariant() : d.Symbology };
        // LogoDataUrl takes the helper's text result as is and has no default. CustomTextLine is
        // coalesced to an empty string when the helper gives null.
        return d with
        {
            ShowItemName = BarcodeJson.Flag(r, "showItemName", d.ShowItemName),
            ShowPrice = BarcodeJson.Flag(r, "showPrice", d.ShowPrice),
            ShowCompanyName = BarcodeJson.Flag(r, "showCompanyName", d.ShowCompanyName),
            ShowUnit = BarcodeJson.Flag(r, "showUnit", d.ShowUnit),
            FontSizePt = BarcodeJson.Number(r, "fontSizePt", d.FontSizePt, 4, 30),
            ShowMrp = BarcodeJson.Flag(r, "showMrp", d.ShowMrp),
            ShowRateInclTax = BarcodeJson.Flag(r, "showRateInclTax", d.ShowRateInclTax),
            ShowManufacturingDate = BarcodeJson.Flag(r, "showManufacturingDate", d.ShowManufacturingDate),
            ShowExpiryDate = BarcodeJson.Flag(r, "showExpiryDate", d.ShowExpiryDate),
            ShowExpiresInDays = BarcodeJson.Flag(r, "showExpiresInDays", d.ShowExpiresInDays),
            ShowLogo = BarcodeJson.Flag(r, "showLogo", d.ShowLogo),
            LogoDataUrl = BarcodeJson.Text(r, "logoDataUrl"),
            CustomTextLine = BarcodeJson.Text(r, "customTextLine") ?? string.Empty,
        };
    }
}
