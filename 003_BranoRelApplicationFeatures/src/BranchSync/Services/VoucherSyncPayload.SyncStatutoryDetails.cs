namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// The voucher's IRN + e-Way-Bill data. <see cref="IsEmpty"/> is the "nothing to
/// apply" test.
/// </summary>
public sealed record SyncStatutoryDetails(
    string? Irn,
    string? IrnAckNo,
    DateOnly? IrnAckDate,
    string? IrnQrCode,
    bool IrnCancelled,
    string? EwbNumber,
    DateOnly? EwbDate,
    DateOnly? EwbValidUpto,
    bool EwbCancelled)
{
    /// <summary>
    /// True when the voucher carries no IRN and no EWB.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Irn) && string.IsNullOrWhiteSpace(EwbNumber);
}
