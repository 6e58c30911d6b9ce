namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// Newest envelope this branch has on the server; sequence 0 means none.
/// </summary>
public record RestoreWatermarkDto(Guid? LastSourceEventId, DateTimeOffset? LastIngestedAtUtc, long LastServerSequence);

/// <summary>
/// One per latest voucher entity. Carries the business-key refs + fingerprint plus
/// serverSequence and ingestedAtUtc.
/// </summary>
public record RestoreManifestItemDto(
    Guid EntityId,
    long ServerSequence,
    Guid SourceEventId,
    DateTimeOffset IngestedAtUtc,
    bool IsDeleted,
    string VoucherTypeName,
    string VoucherNumber,
    DateOnly? VoucherDate,
    decimal DebitTotalAbsolute,
    string PayloadFingerprint);

/// <summary>
/// NextAfterSequence is fed back as AfterSequence to fetch the following page while HasMore is
/// true.
/// </summary>
public record RestoreManifestPageDto(List<RestoreManifestItemDto> Items, long NextAfterSequence, bool HasMore);
