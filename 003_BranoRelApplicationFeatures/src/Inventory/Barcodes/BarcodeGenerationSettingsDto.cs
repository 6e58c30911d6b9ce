namespace BranoRel.Application.Features.Inventory.Barcodes;

/// <summary>
/// The barcode generation settings as the Item page's barcode wizard shows them.
/// </summary>
public record BarcodeGenerationSettingsDto(
    string Symbology,
    string Strategy,
    string Prefix,
    string Code128Prefix,
    bool   AutoGenerateOnCreate,
    bool   IsSaved,
    // The code widths used by the combination strategy.
    int GroupCodeWidth   = 3,
    int CategoryCodeWidth = 3,
    int ItemCodeWidth    = 3,
    // How many items already have a barcode, and how many have none.
    int ItemsWithBarcode = 0,
    int ItemsWithoutBarcode = 0,
    // How many items had their barcodes regenerated.
    int RegeneratedCount = 0,
    // True in a branch: barcodes are issued at HQ.
    bool IsBranch = false);
