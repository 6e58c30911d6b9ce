namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// One voucher of a Tally import batch that was not created, with the skip kind
/// (<see cref="TallySkipKinds"/>) and the reason shown to the user.
/// </summary>
public record TallySkippedVoucherDetailDto(
    string? VoucherNumber,
    string? VoucherType,
    DateOnly? VoucherDate,
    string Kind,
    string Reason);
