namespace BranoRel.Application.Features.Inventory.Barcodes;

/// <summary>
/// An item's barcode and whether this software issued it or it was typed in.
/// </summary>
public record ItemBarcodeStatusDto(string? Barcode, bool IsIssued);
