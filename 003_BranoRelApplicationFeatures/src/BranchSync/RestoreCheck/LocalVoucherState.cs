namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>Yerel kayitlarin deger-parmak izi: id + IsDeleted + belge tarihi + ekran etiketi +
/// borc toplami + surum imzasi.</summary>
public sealed record LocalVoucherState(
    Guid VoucherId,
    bool IsDeleted,
    DateOnly? VoucherDate,
    string? Label,
    decimal DebitTotal,
    string Fingerprint);
