/*
 * Holds fixed limits for chunked backup uploads and retention, plus record shapes for an agent key
 * and a backup's progress and metadata.
 */
namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>Paylaşılan sınırlar (agent de aynı değerleri kullanır).</summary>
public static class DataSafeRules
{
    /// <summary>
    /// At 4,194,304 bytes a part, a backup at the 4 GiB cap splits into at most 1024 parts.
    /// </summary>
    public const int PartSize = 4 * 1024 * 1024;              // 4 MiB
    /// <summary>
    /// The 4L literal keeps the product in long arithmetic, since 4 GiB exceeds int's range.
    /// </summary>
    public const long MaxBackupBytes = 4L * 1024 * 1024 * 1024; // 4 GiB
    public const int Keep = 10;
    public const long FreeSpaceReserve = 1L << 30;            // 1 GiB
    public static readonly TimeSpan UploadLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(26);
}

/// <summary>Agent anahtarı.</summary>
public record DataSafeKeyDto(int Version, string KeyBase64);

public record DataSafeBackupDto(
    Guid Id,
    string Status,
    DateTimeOffset TakenAtUtc,
    DateTimeOffset? CompletedAtUtc,
    long SizeBytes,
    long DatabaseBytes,
    string Sha256,
    int KeyVersion,
    string DeviceName,
    string DatabaseName,
    string AppVersion,
    int Vouchers,
    DateOnly? LastVoucherDate,
    long ReceivedBytes,
    string? FailureReason);
