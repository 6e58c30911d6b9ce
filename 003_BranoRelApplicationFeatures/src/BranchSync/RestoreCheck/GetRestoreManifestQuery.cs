using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// Every live voucher the restorer must hold — latest version per
/// (EntityId, LineId), deletions included as tombstones — ordered by
/// ServerSequence. This is the halter/auditor shopping list AND the
/// integrity oracle: a healthy archive must contain every EntityId here, and
/// may additionally carry superseded versions in higher sequence ranges.
///
/// NO watermark here on purpose: a watermark makes the query an append-only
/// *delta*, so an edited/deleted historical voucher (its new version, tombstone
/// included, takes a NEW sequence inside the old watermark window) is SILENTLY
/// DROPPED and the restore — gated by the strict audit — never sees it. The
/// integrity oracle MUST see every live EntityId on every run; the strict
/// auditor re-checks hashes in-process so the one-time heavy payload fetch
/// happens only there. (Incremental archive builds get their watermark at the
/// ARCHIVE layer, not from the live log.) Size is bounded by distinct live
/// vouchers (small; the latest-per-voucher group-by scans once), and the page
/// honours a generous Take with a NextAfterSequence continuation.
/// </summary>
public record GetRestoreManifestQuery(
    Guid CompanyId,
    Guid BranchId,
    long AfterSequence = 0,
    int Take = 5000) : IRequest<RestoreManifestPageDto>, ICompanyScopedRequest;
