/*
 * Stores one part of an upload at its offset and returns the byte count storage now holds for the
 * backup. After the caller guard, UploadAsync requires an Uploading backup of this branch. The
 * handler checks the part, refuses a gap, writes the part and records the new length on the
 * backup.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Shared.Exceptions;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>Writes one part of an upload, at its byte offset.</summary>
public record PutDataSafePartCommand(
    Guid CompanyId, Guid BranchId, Guid BackupId, long Offset, byte[] Data)
    : IRequest<long>, ICompanyScopedRequest;

public class PutDataSafePartCommandHandler : IRequestHandler<PutDataSafePartCommand, long>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDataSafeStorage _storage;

    public PutDataSafePartCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDataSafeStorage storage)
    {
        _db = db; _currentUser = currentUser; _storage = storage;
    }

    public async Task<long> Handle(PutDataSafePartCommand command, CancellationToken ct)
    {
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, command.CompanyId, command.BranchId, ct);
        var backup = await DataSafeData.UploadAsync(
            _db, command.CompanyId, command.BranchId, command.BackupId, ct);

        if (command.Data.Length == 0 || command.Data.Length > 4194304)
        {
            throw DataSafeData.Invalid("Data",
                "A part must be 1 byte to 4 MB.");
        }
        // Offsets must fall on 4194304-byte boundaries: 8388608 is the third part, while 5000000
        // is rejected.
        if (command.Offset < 0 || command.Offset % 4194304L != 0)
            throw DataSafeData.Invalid("Offset", "Parts start at multiples of the part size.");
        // With SizeBytes 5000000, a part at 4194304 with 805696 bytes ends exactly at 5000000 and
        // passes.
        if (command.Offset + command.Data.Length > backup.SizeBytes)
        {
            throw DataSafeData.Invalid("Offset",
                "This part goes beyond the size of the backup.");
        }

        var received = _storage.PartLength(backup.Id);
        // Only an offset past the stored length fails, so a part can be resent. With 4194304 bytes
        // held, a part at 8388608 is refused.
        if (command.Offset > received)
        {
            throw new ConflictException(
                $"Part at {command.Offset} came before the part at {received}. "
                + $"Continue from {received}.");
        }

        await _storage.WritePartAsync(backup.Id, command.Offset, command.Data, ct);
        // The length is read back from storage, not computed as offset plus data length.
        var now = _storage.PartLength(backup.Id);
        backup.NoteReceived(now);
        await _db.SaveChangesAsync(ct);

        return now;
    }
}
