namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// One Tally stock item whose imported OpeningBalances row (Quantity × Rate) is missing or
/// doesn't match Tally's OPENINGVALUE/OPENINGRATE.
/// </summary>
public record TallyStockOpeningMismatchDto(
    string Name,
    string Group,
    decimal TallyOpeningQty,
    decimal ErpOpeningQty,
    decimal TallyOpeningRate,
    decimal ErpOpeningRate,
    bool HasPostedVouchers);
