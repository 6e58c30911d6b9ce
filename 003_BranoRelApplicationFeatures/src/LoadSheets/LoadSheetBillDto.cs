namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// One numbered bill on a load sheet, in display order. PartyBalance is null when no balance is
/// known for the party.
/// </summary>
public record LoadSheetBillDto(
    int Sequence,
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string Kind,
    Guid? PartyLedgerId,
    string PartyName,
    string? PartyAddress,
    string? PartyPhone,
    string? RouteName,
    int ItemCount,
    decimal Quantity,
    decimal Amount,
    decimal Weight,
    decimal? PartyBalance);
