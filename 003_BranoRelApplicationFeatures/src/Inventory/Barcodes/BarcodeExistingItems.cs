namespace BranoRel.Application.Features.Inventory.Barcodes;

/// <summary>
/// What happens to items that already carry a barcode: they keep it, or it is
/// removed so a new one can be generated under the new settings.
/// </summary>
public static class BarcodeExistingItems
{
    /// <summary>Each item keeps the barcode it has.</summary>
    public const string Skip = "Skip";

    /// <summary>
    /// The old barcodes are removed and a new one generated under the new settings.
    /// </summary>
    public const string Regenerate = "Regenerate";

    /// <summary>
    /// The message the wizard shows before asking what to do.
    /// </summary>
    public const string ChoiceNeeded = "Choose what happens to existing items:";

    /// <summary>
    /// The allowed choices, in the order the wizard lists them; compared by exact string value.
    /// </summary>
    public static readonly string[] All = [Skip, Regenerate];
}
