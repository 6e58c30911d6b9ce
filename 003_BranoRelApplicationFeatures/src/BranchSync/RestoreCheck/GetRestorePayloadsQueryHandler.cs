/*
 * Serves restore payloads for up to 500 requested vouchers. After the branch caller check, it
 * reads the latest sync entry per voucher for this company and branch. Each payload is returned as
 * stored, together with a deleted flag.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>برای هر سند داده‌شده، پالای عملیاتی + سند هم‌شکل (بدون بازآفرینی JSON).</summary>
public class GetRestorePayloadsQueryHandler : IRequestHandler<GetRestorePayloadsQuery, List<RestorePayloadDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetRestorePayloadsQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db; _currentUser = currentUser;
    }

    public async Task<List<RestorePayloadDto>> Handle(GetRestorePayloadsQuery request, CancellationToken ct)
    {
        // Checks the caller against this company and branch before any data is read; the returned
        // value is not needed here.
        _ = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        // Commits whatever changes the guard call left pending in the context before querying.
        await _db.SaveChangesAsync(ct);

        // A null list counts as empty. Duplicates are removed and at most 500 distinct ids are
        // kept, so 700 ids containing 100 repeats give 600 distinct ids, of which the first 500
        // are used.
        var ids = (request.VoucherIds ?? Array.Empty<Guid>()).Distinct().Take(500).ToList();
        // With no ids, the handler returns an empty list without querying.
        if (ids.Count == 0) return new List<RestorePayloadDto>();

        var rows = await RestoreCheckData.LatestPerVoucher(_db, request.CompanyId, request.BranchId)
            .Where(e => ids.Contains(e.EntityId))
            .Select(e => new { e.EntityId, e.SourceEventId, e.Operation, e.PayloadJson })
            .ToListAsync(ct);

        return rows.Select(r =>
        {
            // An operation of "Delete", in any letter case, marks the voucher deleted. Otherwise
            // the payload's own IsDeleted flag decides.
            var isDel = string.Equals(r.Operation, "Delete", StringComparison.OrdinalIgnoreCase);
            if (!isDel)
            {
                // If the JSON does not parse or yields null, the flag stays false.
                try { isDel = SyncJson.Deserialize<SyncVoucherPayload>(r.PayloadJson)?.IsDeleted ?? false; }
                catch { }
            }
            // The stored JSON is returned unchanged, not rebuilt from the parsed object.
            return new RestorePayloadDto(r.EntityId, r.SourceEventId, isDel, r.PayloadJson);
        }).ToList();
    }
}
