/*
 * Finishes a branch's chunked backup upload at HQ. After the caller guard, the stored parts are
 * checked first for full length and then for a matching SHA-256, and only a backup that passes
 * both is committed in storage and marked ready. A checksum mismatch deletes the parts and records
 * the failure, while a short upload changes nothing. Retention runs only after the ready state has
 * been saved.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Dtos;
using BranoRel.Application.Features.BranchSync.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>The PC says the last part is up - HQ checks the file arrived in full and undamaged, and only
/// then does the backup count. A backup that never completes stays out of restore lists.</summary>
public record CompleteDataSafeBackupCommand(Guid CompanyId, Guid BranchId, Guid BackupId)
    : IRequest<DataSafeBackupDto>, ICompanyScopedRequest;

public class CompleteDataSafeBackupCommandHandler : IRequestHandler<CompleteDataSafeBackupCommand, DataSafeBackupDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDataSafeStorage _storage;

    public CompleteDataSafeBackupCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDataSafeStorage storage)
    { _db = db; _currentUser = currentUser; _storage = storage; }

    public async Task<DataSafeBackupDto> Handle(
        CompleteDataSafeBackupCommand command, CancellationToken ct)
    {
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, command.CompanyId, command.BranchId, ct);
        var backup = await DataSafeData.UploadAsync(
            _db, command.CompanyId, command.BranchId, command.BackupId, ct);

        // Length is checked before hashing, so an incomplete upload is never hashed or discarded.
        // With SizeBytes 10,000,000 and 8,388,608 received, the conflict leaves the parts and the
        // record untouched, and the PC can send the rest and call again.
        var received = _storage.PartLength(backup.Id);
        if (received != backup.SizeBytes)
            throw new ConflictException($"HQ has {received} of {backup.SizeBytes} bytes of this backup. Send the rest, then complete it.");

        var gotHash = await _storage.PartSha256Async(backup.Id, ct);
        if (!string.Equals(gotHash, backup.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The failed state is saved before the throw, so it persists even though the request
            // ends in a conflict.
            _storage.Delete(backup.Id);
            backup.MarkFailed("The file HQ received does not match the branch's checksum (damaged on the way). It was deleted; the next backup sends it again.");
            await _db.SaveChangesAsync(ct);
            throw new ConflictException("The backup arrived damaged (checksum differs). It was discarded - the next backup will send it again.");
        }

        // Storage is committed first, so the ready status is saved only after the file has been
        // committed.
        _storage.Commit(backup.Id);
        backup.MarkReady(DateTimeOffset.UtcNow);
        await _db.SaveChangesAsync(ct);

        await DataSafeData.ApplyRetentionAsync(_db, _storage, command.CompanyId, command.BranchId, ct);
        await _db.SaveChangesAsync(ct);

        return DataSafeData.ToDto(backup);
    }
}
