namespace BranoRel.Application.Features.Printing.Portable;

/// <summary>
/// Resource type identifiers for portable print profiles.
/// </summary>
public static class PrintProfileTypes
{
    /// <summary>
    /// These strings are written into exported data; renaming one breaks matching for anything
    /// already stored under the old value.
    /// </summary>
    public const string InvoiceProfile = "invoice-profile";
    public const string Layout = "layout";
    public const string BarcodeLabelProfile = "barcode-label-profile";
    public const string BarcodePrinterProfile = "barcode-printer-profile";
    public const string Report = "report";

    /// <summary>
    /// Keep in step with the constants above and with the type checks in
    /// PrintProfileScopes.Includes.
    /// </summary>
    public static readonly string[] All =
    {
        InvoiceProfile, Layout, BarcodeLabelProfile, BarcodePrinterProfile, Report
    };
}

/// <summary>
/// Scopes that group resource types; <see cref="Includes"/> tells whether a
/// resource of a given type and layout kind belongs to a scope.
/// </summary>
public static class PrintProfileScopes
{
    public const string Documents = "documents";
    public const string Barcodes = "barcodes";
    public const string Reports = "reports";

    /// <summary>
    /// Kind is compared only for the "layout" type and is case-sensitive: "Document" and
    /// "BarcodeLabel" match exactly. A layout of any other kind, or an unknown scope, is in no
    /// scope.
    /// </summary>
    public static bool Includes(string scope, string type, string kind) => scope switch
    {
        Documents => type == PrintProfileTypes.InvoiceProfile ||
                     (type == PrintProfileTypes.Layout && kind == "Document"),
        Barcodes => type == PrintProfileTypes.BarcodeLabelProfile ||
                    type == PrintProfileTypes.BarcodePrinterProfile ||
                    (type == PrintProfileTypes.Layout && kind == "BarcodeLabel"),
        PrintProfileScopes.Reports => type == PrintProfileTypes.Report,
        _ => false,
    };
}
