using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.RecycleBin.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;

namespace BranoRel.Application.Features.RecycleBin;

/// <summary>
/// Restores a soft-deleted master back into the active fleet.
/// </summary>
public record RestoreMasterCommand(
    Guid CompanyId,
    string Kind,
    Guid Id,
    bool AcknowledgeWarnings) : IRequest<RestoreResultDto>, ICompanyScopedRequest;

public class RestoreMasterCommandHandler : IRequestHandler<RestoreMasterCommand, RestoreResultDto>
{
    private readonly IApplicationDbContext _db;

    public RestoreMasterCommandHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Restore only forwards to the shared recycle-bin logic. AcknowledgeWarnings is passed through
    /// unchanged.
    /// </summary>
    public Task<RestoreResultDto> Handle(RestoreMasterCommand request, CancellationToken ct)
        => MasterRecycleBin.RestoreAsync(_db, request.CompanyId,
            RecycleKinds.Require(request.Kind), request.Id,
            request.AcknowledgeWarnings, ct);
}

/// <summary>
/// Permanently deletes a row that's already in the recycle bin.
/// FK-safety is re-validated immediately before the DELETE; a refusal throws
/// a conflict carrying the refusal message.
/// </summary>
public record PurgeMasterCommand(Guid CompanyId, string Kind, Guid Id) : IRequest<RestoreResultDto>, ICompanyScopedRequest;

public class PurgeMasterCommandHandler : IRequestHandler<PurgeMasterCommand, RestoreResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public PurgeMasterCommandHandler(IApplicationDbContext db, ICurrentUserService user)
    {
        _db   = db;
        _user = user;
    }

    /// <summary>
    /// Order matters: the purge is refused first, then the name is read, then the row is deleted.
    /// Reading the name after the delete would find no row, and deleting before the check would
    /// bypass the dependency refusal.
    /// </summary>
    public async Task<RestoreResultDto> Handle(PurgeMasterCommand request, CancellationToken ct)
    {
        // An unknown kind fails here, before any database work, so no refusal check or delete runs
        // for it.
        var kind = RecycleKinds.Require(request.Kind);

        // Re-validate FK safety at the moment of purge.
        var refusal = await MasterRecycleBin.PurgeRefusalAsync(_db, request.CompanyId, kind, request.Id, ct);
        // Any non-null refusal text blocks the delete and becomes the conflict message. Null is
        // the only value that lets the purge proceed.
        if (refusal is not null) throw new ConflictException(refusal);

        // Capture the name BEFORE the DELETE; the row disappears after.
        var name = await MasterRecycleBin.NameAsync(_db, request.CompanyId, kind, request.Id, ct);

        // The captured name and the current user are both passed on, so the purge can still be
        // described after the row is gone.
        await MasterRecycleBin.ExecutePurgeAsync(_db, _user, request.CompanyId, kind, request.Id, name, ct);

        return new RestoreResultDto(Success: true,
            Message: $"The {RecycleKinds.Label(kind)} \"{name}\" has been permanently deleted.");
    }
}

/// <summary>
/// Bulk-empties the company's master recycle bin. <c>DryRun=true</c> only counts what
/// <i>would</i> be purged.
/// </summary>
public record EmptyRecycleBinCommand(Guid CompanyId, bool DryRun) : IRequest<EmptyRecycleBinResultDto>, ICompanyScopedRequest;
