namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// One document that could go on a load sheet. OnLoadSheetId and OnLoadSheetNumber are null when
/// no open sheet holds it yet.
/// </summary>
public record LoadSheetCandidateDto(
    Guid VoucherId,
    string VoucherNumber,
    DateOnly VoucherDate,
    string Kind,
    string Status,
    Guid? PartyLedgerId,
    string PartyName,
    string? PartyAddress,
    string? PartyPhone,
    Guid? RouteId,
    string? RouteName,
    int ItemCount,
    decimal Quantity,
    decimal Amount,
    decimal Weight,
    Guid? OnLoadSheetId,
    string? OnLoadSheetNumber,
    string? DeliveryStatus);
