namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// Individual party-wise quantity breakup within an Item.
/// </summary>
public record LoadSheetItemDropDto(
    int Sequence,               // 1, 2, 3...
    string PartyName,
    string VoucherNumber,
    decimal Quantity            // e.g. 1, 1, 0.5
);
