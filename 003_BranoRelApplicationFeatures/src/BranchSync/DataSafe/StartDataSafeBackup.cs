using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>
/// Starts an upload - checks the request, records the backup and says which
/// part size to send.
///
/// An upload of the branch already in flight is dropped here and marked failed.
///
/// HQ's disk is <b>checked, not reserved</b>: there must be room for this
/// backup plus 1 GB to spare.
/// </summary>
public record StartDataSafeBackupCommand(
    Guid CompanyId, Guid BranchId, StartDataSafeBackupRequest Request)
    : IRequest<DataSafeUploadDto>, ICompanyScopedRequest;

public class StartDataSafeBackupCommandHandler
    : IRequestHandler<StartDataSafeBackupCommand, DataSafeUploadDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDataSafeStorage _storage;

    public StartDataSafeBackupCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDataSafeStorage storage)
    {
        _db = db; _currentUser = currentUser; _storage = storage;
    }

    public async Task<DataSafeUploadDto> Handle(StartDataSafeBackupCommand command, CancellationToken ct)
    {
        var (_, credential) = await BranchCallerGuard.EnsureAsync(
            _db, _currentUser, command.CompanyId, command.BranchId, ct);

        var r = command.Request;

        // 4294967296 is 4 GiB; zero, negative and larger sizes are refused.
        if (r.SizeBytes <= 0 || r.SizeBytes > 4294967296L)
        {
            throw DataSafeData.Invalid("SizeBytes",
                "A Data Safe backup must be between 1 byte and 4 GB.");
        }
        if (!DataSafeData.IsSha256(r.Sha256))
            throw DataSafeData.Invalid("Sha256", "The backup's SHA-256 is missing or wrong.");
        // Accepts times up to one hour ahead and seven days back, which allows for a slightly fast
        // branch clock and a backup sent late.
        if (r.TakenAtUtc > DateTimeOffset.UtcNow.AddHours(1) || r.TakenAtUtc < DateTimeOffset.UtcNow.AddDays(-7))
        {
            throw DataSafeData.Invalid("TakenAtUtc",
                "The backup time is not plausible - check the date and time of the branch PC.");
        }

        // The key version must be one HQ holds for this branch.
        var keyKnown = await _db.BranchDataSafeKeys.AnyAsync(k =>
            k.CompanyId == command.CompanyId && k.BranchId == command.BranchId
            && k.Version == r.KeyVersion, ct);
        // Checked before anything is stored, since a backup under an unknown key version could not
        // be matched to its key.
        if (!keyKnown)
        {
            throw DataSafeData.Invalid("KeyVersion",
                "This backup was encrypted with a key HQ does not have.");
        }

        // A null FreeBytes skips the check entirely. Example: a 2 GB backup needs 3 GB free.
        // Nothing is reserved, so two uploads at once can both pass.
        if (_storage.FreeBytes() is { } free)
        {
            // Room for this backup plus 1 GB to spare.
            const long basis = 1L * 1024 * 1024 * 1024;
            var needed = r.SizeBytes + basis;
            if (free < needed)
            {
                throw new ConflictException(
                    $"HQ's disk is nearly full ({free / 1024 / 1024} MB free) - the backup cannot be kept. "
                    + "Free some space on the HQ server.");
            }
        }

        // Drop any in-flight upload of this branch - see the class summary.
        var stuck = await _db.BranchDataSafeBackups
            .Where(x => x.CompanyId == command.CompanyId && x.BranchId == command.BranchId
                        && x.Status == "Uploading")
            .ToListAsync(ct);
        // Only one upload per branch may be in flight; the older one's partial file is deleted and
        // it is marked failed in the same save as the new backup.
        foreach (var s in stuck)
        {
            _storage.Delete(s.Id);
            s.MarkFailed("A newer backup was started.");
        }

        var backup = BranchDataSafeBackup.Start(
            command.CompanyId, command.BranchId, credential.Id,
            string.IsNullOrWhiteSpace(r.Device) ? credential.DeviceLabel : r.Device,
            r.TakenAtUtc, r.SizeBytes, r.Sha256,
            Math.Max(0, r.DatabaseBytes), r.KeyVersion,
            r.DatabaseName, r.AppVersion, Math.Max(0, r.Vouchers), r.LastVoucherDate);

        _db.BranchDataSafeBackups.Add(backup);
        await _db.SaveChangesAsync(ct);

        // Parts are 4194304 bytes (4 MiB) and the upload starts at offset 0; PutDataSafePart uses
        // the same size for its offset check.
        return new DataSafeUploadDto(backup.Id, 4194304, 0);
    }
}
