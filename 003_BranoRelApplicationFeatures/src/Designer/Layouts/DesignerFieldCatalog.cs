namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// One row of the layout designer's Insert / Add-field palette, shared by every
/// print kind (invoice, receipt, barcode label).
/// </summary>
public record DesignerFieldDto(string Key, string Label, string Group, string Scope, string Type, string Sample, string DefaultFormat);

/// <summary>
/// Data a designer layout is filled with: the document's header fields and the
/// row sources a table band can repeat over, picked by name in
/// <see cref="RowsOf"/> (items when the name is unknown or missing).
/// </summary>
public sealed class DesignerDocumentData
{
    /// <summary>
    /// Header field lookups ignore case, so a layout's field key matches whatever casing it uses.
    /// </summary>
    public Dictionary<string, object?> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Dictionary<string, object?>> Items { get; } = [];
    public List<Dictionary<string, object?>> Ledgers { get; } = [];
    public List<Dictionary<string, object?>> Hsn { get; } = [];
    public List<Dictionary<string, object?>> TaxRates { get; } = [];
    public List<Dictionary<string, object?>> Tenders { get; } = [];
    public List<Dictionary<string, object?>> Bills { get; } = [];

    /// <summary>
    /// Source names match in any casing; a null or unrecognised name returns the item rows rather
    /// than failing.
    /// </summary>
    public List<Dictionary<string, object?>> RowsOf(string source)
        => (source ?? "items").ToLowerInvariant() switch
        {
            "ledgers" => Ledgers,
            "hsn" => Hsn,
            "taxrates" => TaxRates,
            "tenders" => Tenders,
            "bills" => Bills,
            _ => Items,
        };
}

/// <summary>
/// Classification carried by a print designer sample: the document's print
/// title, its declaration line and its jurisdiction.
/// </summary>
public sealed record DesignerTypeInfo(string PrintTitle, string Declaration, string Jurisdiction);
