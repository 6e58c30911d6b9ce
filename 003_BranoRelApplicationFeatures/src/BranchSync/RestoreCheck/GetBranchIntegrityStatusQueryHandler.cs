/*
 * Reads the active branch sync identity for the requested company and turns its integrity hold
 * fields into a status record, without tracking or writing anything. A company with no active
 * identity is reported as not a branch, with every other field empty or false.
 */
using BranoRel.Application.Common.Behaviors;
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>Filiyalar envanterinden o filiyenin butunluk-hesabi hold durumunu okur (salt-okuma; yazmaz).</summary>
public class GetBranchIntegrityStatusQueryHandler
    : IRequestHandler<GetBranchIntegrityStatusQuery, BranchIntegrityStatusDto>
{
    private readonly IApplicationDbContext _db;

    public GetBranchIntegrityStatusQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<BranchIntegrityStatusDto> Handle(GetBranchIntegrityStatusQuery request, CancellationToken ct)
    {
        // Only the five hold-related columns are projected, so the full identity entity is never
        // loaded.
        var s = await _db.BranchSyncIdentities
            .AsNoTracking()
            .Where(i => i.CompanyId == request.CompanyId && i.IsActive)
            .Select(i => new
            {
                i.BranchCode,
                i.IntegrityHold,
                i.IntegrityHoldReason,
                i.IntegrityHoldSinceUtc,
                i.IntegrityVerifiedAtUtc,
            })
            .FirstOrDefaultAsync(ct);

        if (s is null) return new BranchIntegrityStatusDto(false, null, false, null, null, null);
        // Reason is filled only while the hold is set, as text built by BranchDataHold.HoldMessage
        // from the stored reason. The hold-since and verified timestamps pass through unchanged
        // even when no hold is active.
        return new BranchIntegrityStatusDto(
            true, s.BranchCode, s.IntegrityHold,
            s.IntegrityHold ? BranchDataHold.HoldMessage(s.IntegrityHoldReason) : null,
            s.IntegrityHoldSinceUtc, s.IntegrityVerifiedAtUtc);
    }
}
