using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>
/// Small helpers the Data Safe handlers share - keeps each handler readable
/// instead of repeating the checks, the retention sweep, the lookup
/// of an in-flight upload.
/// </summary>
internal static class DataSafeData
{
    /// <summary>
    /// Exactly 64 hex digits of either case, the text form of a 32-byte SHA-256; the anchors reject
    /// leading or trailing extra characters.
    /// </summary>
    private static readonly Regex Hex64 = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    public static DataSafeBackupDto ToDto(BranchDataSafeBackup b) => new(
        b.Id, b.Status, b.TakenAtUtc, b.CompletedAtUtc, b.SizeBytes, b.DatabaseBytes,
        b.Sha256, b.KeyVersion, b.DeviceName, b.DatabaseName, b.AppVersion, b.Vouchers,
        b.LastVoucherDate, b.ReceivedBytes, b.FailureReason);

    public static bool IsSha256(string? s) => s is not null && Hex64.IsMatch(s);

    public static ValidationAppException Invalid(string field, string message)
        => new(new Dictionary<string, string[]> { [field] = new[] { message } });

    /// <summary>The upload a part is for, or a clear error when it is not one.</summary>
    public static async Task<BranchDataSafeBackup> UploadAsync(
        IApplicationDbContext db, Guid companyId, Guid branchId, Guid backupId, CancellationToken ct)
    {
        // Company and branch are both in the filter, so a backup id from another branch reads as
        // not found rather than as someone else's upload.
        var backup = await db.BranchDataSafeBackups.FirstOrDefaultAsync(
            x => x.Id == backupId && x.CompanyId == companyId && x.BranchId == branchId, ct)
            ?? throw new NotFoundException("Data Safe backup", backupId);

        // Ready, failed or removed backups take no more parts; the branch has to start over
        // instead of reopening one.
        if (backup.Status != "Uploading")
        {
            throw new ConflictException(
                $"This backup is {backup.Status.ToLowerInvariant()}, not uploading. Start a new one.");
        }
        return backup;
    }

    /// <summary>
    /// Drops <c>Ready</c> backups over the keep limit of ten (the oldest go) and fails
    /// uploads nobody finished in time.
    /// </summary>
    public static async Task ApplyRetentionAsync(
        IApplicationDbContext db, IDataSafeStorage storage,
        Guid companyId, Guid branchId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;

        var ready = await db.BranchDataSafeBackups
            .Where(x => x.CompanyId == companyId && x.BranchId == branchId
                        && x.Status == "Ready")
            .OrderByDescending(x => x.TakenAtUtc)
            .ToListAsync(ct);

        // Newest first, so everything past the first ten Ready backups is the oldest; with ten or
        // fewer nothing is removed.
        foreach (var old in ready.Skip(10))
        {
            // The stored file goes first, then the row is marked; nothing is saved here, so the
            // caller's SaveChangesAsync commits the marks.
            storage.Delete(old.Id);
            old.MarkRemoved();
        }

        var cutoff   = DataSafeRules.UploadLifetime;
        // Uploads are judged by when they were created, not by their last part, so a slow upload
        // still fails once it is older than UploadLifetime.
        var abandonedBefore = now - cutoff;
        var stuck = await db.BranchDataSafeBackups
            .Where(x => x.CompanyId == companyId && x.BranchId == branchId
                        && x.Status == "Uploading"
                        && x.CreatedAtUtc < abandonedBefore)
            .ToListAsync(ct);

        foreach (var backup in stuck)
        {
            storage.Delete(backup.Id);
            // The message says a day; it holds only while UploadLifetime is one day.
            backup.MarkFailed("The upload was not finished within a day.");
        }
    }
}
