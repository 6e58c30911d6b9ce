namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>One row of dbo.StagedPackages: a master package received from HQ.</summary>
public sealed record StagedPackage(
    Guid Id,
    long PackageNumber,
    string Title,
    string ChecksumSha256,
    string PayloadJson,
    DateTimeOffset ReceivedAtUtc,
    StagedPackageStatus Status,
    string? StatusMessage,
    DateTimeOffset? ImportedAtUtc,
    bool AckSent);
