/*
 * Serves one 4 MiB slice of a ready backup to a branch PC that is rebuilding its data. Each call
 * passes the caller guard, opens the branch's recovery authorisation, and needs both the ready
 * record and its stored file. Only the request at offset zero starts the authorisation, using the
 * caller's credential and device. Changes are saved before the bytes are read, so the
 * authorisation state persists whichever offset was asked.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>One part of a backup file, for a PC recovering after a destroyed machine. The PC walks the
/// file in order, so the first offset also starts the branch's recovery authorisation.</summary>
public record ReadDataSafePartQuery(Guid CompanyId, Guid BranchId, Guid BackupId, long Offset, string Device)
    : IRequest<byte[]>, ICompanyScopedRequest;

public class ReadDataSafePartQueryHandler : IRequestHandler<ReadDataSafePartQuery, byte[]>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IDataSafeStorage _storage;

    public ReadDataSafePartQueryHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IDataSafeStorage storage)
    { _db = db; _currentUser = currentUser; _storage = storage; }

    public async Task<byte[]> Handle(ReadDataSafePartQuery request, CancellationToken ct)
    {
        var (_, credential) = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        var auth = await BranchRecoveryData.OpenAuthorizationAsync(_db, request.CompanyId, request.BranchId, ct);

        var backup = await _db.BranchDataSafeBackups.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.BackupId && x.CompanyId == request.CompanyId
                                      && x.BranchId == request.BranchId
                                      && x.Status == "Ready", ct)
            ?? throw new NotFoundException("Data Safe backup", request.BackupId);
        // A ready record whose file is gone is also reported as not found, so it cannot be walked.
        if (!_storage.Exists(backup.Id))
            throw new NotFoundException("Data Safe backup file", request.BackupId);

        // Offsets must be whole multiples of 4,194,304 and below the file size. For SizeBytes
        // 10,000,000 the valid offsets are 0, 4,194,304 and 8,388,608, while 1,000 or 12,582,912
        // are rejected.
        const long part = 4 * 1024 * 1024;
        if (request.Offset < 0 || request.Offset >= backup.SizeBytes || request.Offset % part != 0)
            throw DataSafeData.Invalid("Offset", "Parts start at multiples of the part size, inside the backup.");

        if (request.Offset == 0)
        {
            try
            {
                // A blank device falls back to the credential's own label. If Start refuses with
                // InvalidOperationException, its message is kept and turned into a conflict.
                auth.Start(credential.Id,
                    string.IsNullOrWhiteSpace(request.Device) ? credential.DeviceLabel : request.Device,
                    DateTimeOffset.UtcNow);
            }
            catch (InvalidOperationException ex)
            {
                throw new ConflictException(ex.Message + " Ask HQ to withdraw it and authorise a new recovery for this PC.");
            }
        }
        await _db.SaveChangesAsync(ct);

        // The part size fits in an int, so the cast keeps the full 4 MiB request length.
        return await _storage.ReadAsync(backup.Id, request.Offset, (int)part, ct);
    }
}
