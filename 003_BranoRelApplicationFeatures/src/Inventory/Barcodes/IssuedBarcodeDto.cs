namespace BranoRel.Application.Features.Inventory.Barcodes;

/// <summary>
/// A barcode issued for an item; null when there is none.
/// </summary>
public record IssuedBarcodeDto(string? Code);
